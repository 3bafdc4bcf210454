/*
 * Notice data for the notification module: the notice entity and its per-recipient rows, the
 * request and response shapes of the notice endpoints, and the contract for syncing notices in
 * from another system. A Notice holds the content and publishing state. Each NoticeUser row links
 * one user to one notice through NoticeId and tracks whether that user has read it, and its Notice
 * navigation lets a query load the notice alongside. Both inherit EntityBase, so they share the
 * audit stamps and the soft-delete flag that the repository manages.
 */
using Rendanix.Model;
using Rendanix.Model.Request;
using Rendanix.Notification.DataEntity;
using Rendanix.Notification.Request;
using SqlSugar;

namespace Rendanix.Notification.DataEntity
{
    /// <summary>
    /// 系统通知公告
    /// </summary>
    public class Notice : EntityBase
    {
        public string Title { get; set; }

        public string Content { get; set; }

        public int Type { get; set; }

        public NoticeStatus Status { get; set; }

        public long? PublicUserId { get; set; }

        public string PublicUserName { get; set; }

        public long? PublicOrgId { get; set; }

        public DateTime? PublicTime { get; set; }
    }

    /// <summary>
    /// 系统通知公告接收人
    /// </summary>
    public class NoticeUser : EntityBase
    {
        public long NoticeId { get; set; }

        public long UserId { get; set; }

        /// <summary>
        /// A new row starts as UnRead because that is the enum's zero value.
        /// </summary>
        public NoticeUserStatus ReadStatus { get; set; }

        public DateTime? ReadTime { get; set; }

        /// <summary>
        /// SqlSugar one-to-one navigation keyed by this row's NoticeId; it is filled only when a
        /// query asks for it with Includes.
        /// </summary>
        [Navigate(NavigateType.OneToOne, nameof(NoticeId))]
        public Notice Notice { get; set; }
    }

    /// <summary>
    /// 通知公告状态
    /// </summary>
    public enum NoticeStatus { Draft, Publish }

    /// <summary>
    /// 通知公告阅读状态
    /// </summary>
    public enum NoticeUserStatus { UnRead, Read }
}

namespace Rendanix.Notification.Request
{
    public class PageNoticeRequest : PageRequest
    {
        public string Title { get; set; }

        public int Type { get; set; }
    }

    public class ListNoticeRequest
    {
        public string Title { get; set; }

        public int Type { get; set; }
    }

    public class KeyNoticeRequest
    {
        public long Id { get; set; }
    }

    public class SetNoticeRequest
    {
        /// <summary>
        /// The tests call Set without an id to add a notice and with an id to edit one, so an Id of
        /// 0 stands for a new notice.
        /// </summary>
        public long Id { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public int Type { get; set; }
    }

    /// <summary>
    /// A different type from Rendanix.Model.Request.PublishNoticeRequest, which IOnlineUserClient
    /// takes: this one names whom to reach. The tests publish with recipients {2} and scopes {20}
    /// and expect users 2 and 3, but not the author 1, to receive the notice.
    /// </summary>
    public class PublishNoticeRequest
    {
        public long Id { get; set; }

        public List<long> Recipients { get; set; }

        public List<long> RecipientScopes { get; set; }
    }

    public class SetStatusNoticeRequest
    {
        public long Id { get; set; }

        /// <summary>
        /// Bound from a JSON number, 0 for Draft and 1 for Publish; the binder also accepts a
        /// number with no member, such as 9, which the tests expect to be answered with D3016.
        /// </summary>
        public NoticeStatus Status { get; set; }
    }

    public class PageNoticeUserRequest : PageRequest
    {
        public string Title { get; set; }

        public int Type { get; set; }
    }

    public class KeyNoticeUserRequest
    {
        public long Id { get; set; }
    }
}

namespace Rendanix.Notification.Response
{
    public class NoticeItemResponse
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public int Type { get; set; }

        public NoticeStatus Status { get; set; }

        public string PublicUserName { get; set; }

        public DateTime? PublicTime { get; set; }
    }

    public class NoticeResponse : NoticeItemResponse
    {
        /// <summary>
        /// Content exists only on this subtype, so list items built as NoticeItemResponse leave the
        /// body out.
        /// </summary>
        public string Content { get; set; }
    }

    public class NoticeUserItemResponse
    {
        public long NoticeId { get; set; }

        /// <summary>
        /// When a NoticeUser is adapted with Mapster, its default flattening fills NoticeTitle and
        /// NoticeType from Notice.Title and Notice.Type, which needs the Notice navigation loaded.
        /// </summary>
        public string NoticeTitle { get; set; }

        public int NoticeType { get; set; }

        public NoticeUserStatus ReadStatus { get; set; }

        public DateTime? ReadTime { get; set; }
    }
}

namespace Rendanix.Notification.Service
{
    /// <summary>
    /// 系统通知公告服务接口
    /// </summary>
    public interface INoticeService
    {
        /// <summary>
        /// 同步系统通知公告
        /// </summary>
        Task<bool> SyncAsync(SyncRequest<SetNoticeRequest> request, CancellationToken cancellationToken = default);
    }
}
