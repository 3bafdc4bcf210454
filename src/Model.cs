/*
 * Shared model types: an entity base with audit stamps and a soft-delete flag, a paged-list shape,
 * error codes that carry their message in a Description attribute, sync request and result types,
 * and paging input. The repository filters EntityBase rows on IsDeleted and stamps their Create
 * and Modify fields. PageRequest drives both the sort and the page window of the query helpers.
 */
using System.Collections;
using System.ComponentModel;

namespace Rendanix.Model
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public abstract class EntityBase
    {
        public long Id { get; set; }

        public long? CreateBy { get; set; }

        public DateTime? CreateTime { get; set; }

        public long? ModifyBy { get; set; }

        public DateTime? ModifyTime { get; set; }

        /// <summary>
        /// Soft-delete flag: the repository's AsQueryable hides rows where it is true, and
        /// FakeDeleteUserAsync sets it instead of removing the row.
        /// </summary>
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// 分页列表
    /// </summary>
    public interface IPagedList<T>
    {
        int PageIndex { get; }

        int PageSize { get; }

        int TotalCount { get; }

        IList<T> Items { get; }
    }

    /// <summary>
    /// 分页列表
    /// </summary>
    public record PagedList<T>(int PageIndex, int PageSize, int TotalCount, IList<T> Items) : IPagedList<T>;

    /// <summary>
    /// 错误码
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Oops.Oh reads this Description as the exception message, so editing it changes the text
        /// in the error response.
        /// </summary>
        [Description("记录不存在")]
        D1002,

        [Description("请求参数不能为空")]
        D1400,

        [Description("状态值不正确")]
        D3016
    }

    /// <summary>
    /// 同步状态
    /// </summary>
    public enum SyncStatus { Fail, Succeed }

    /// <summary>
    /// 同步结果
    /// </summary>
    public class SyncResult
    {
        public string TableName { get; set; }

        public long Id { get; set; }

        public long BusinessId { get; set; }

        public SyncStatus SyncStatus { get; set; }

        public static SyncResult Success(string tableName, long id, long businessId) => new() { TableName = tableName, Id = id, BusinessId = businessId, SyncStatus = SyncStatus.Succeed };

        public static SyncResult Fail(string tableName, long id, long businessId) => new() { TableName = tableName, Id = id, BusinessId = businessId, SyncStatus = SyncStatus.Fail };
    }

    /// <summary>
    /// 对象扩展方法
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// 是否有值：集合须有元素
        /// </summary>
        public static bool HasVal(this object value) => value is IEnumerable items ? items.GetEnumerator().MoveNext() : value != null;
    }
}

namespace Rendanix.Model.Request
{
    public class PageRequest
    {
        public int PageIndex { get; set; } = 1;

        public int PageSize { get; set; } = 20;

        /// <summary>
        /// When not blank, OrderBuilder sorts by this name placed after the caller's prefix; when
        /// blank, Field and Order are both ignored and the default sort applies.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Only "desc", in any letter case, sorts descending; any other value, null included, sorts
        /// ascending once Field is set.
        /// </summary>
        public string Order { get; set; }
    }

    public class SyncRequest<T>
    {
        public string TableName { get; set; }

        public long Id { get; set; }

        public long BusinessId { get; set; }

        public bool IsDeleted { get; set; }

        public T Data { get; set; }

        public string ResultEventId { get; set; }
    }

    public class PublishNoticeRequest
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public List<long> Recipients { get; set; }
    }
}
