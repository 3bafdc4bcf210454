/*
 * Reads the signed-in user from claims and declares the clients for the user service and the
 * online push service. UserManager looks each claim up through App.User on every property read. A
 * missing or non-numeric UserId or OrgId becomes 0, a missing RealName null, and SuperAdmin is
 * true only for the exact text "true", so "True" gives false.
 */
using Furion;

namespace Rendanix.Service
{
    /// <summary>
    /// 当前登录用户
    /// </summary>
    public interface IUserManager
    {
        long UserId { get; }

        string RealName { get; }

        long OrgId { get; }

        bool SuperAdmin { get; }
    }

    /// <summary>
    /// 当前登录用户：读取登录用户的声明
    /// </summary>
    public class UserManager : IUserManager
    {
        public long UserId => Number("UserId");

        public string RealName => Claim("RealName");

        public long OrgId => Number("OrgId");

        public bool SuperAdmin => Claim("SuperAdmin") == "true";

        /// <summary>
        /// FindFirst takes the first claim of the type, so a repeated claim keeps its first value.
        /// </summary>
        private static string Claim(string type) => App.User.FindFirst(type)?.Value;

        private static long Number(string type) => long.TryParse(Claim(type), out var value) ? value : 0;
    }

    /// <summary>
    /// 用户服务客户端
    /// </summary>
    public interface IUserClient
    {
        /// <summary>
        /// 获取机构的用户ID，机构为空时获取全部用户
        /// </summary>
        Task<List<long>> GetUserIdsAsync(long? orgId, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 在线用户服务客户端
    /// </summary>
    public interface IOnlineUserClient
    {
        /// <summary>
        /// 向在线用户推送通知公告
        /// </summary>
        Task<bool> PublishNoticeAsync(Rendanix.Model.Request.PublishNoticeRequest request, CancellationToken cancellationToken = default);
    }
}
