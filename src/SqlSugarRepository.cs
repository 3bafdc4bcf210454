/*
 * Data access over SqlSugar for EntityBase entities: a generic repository, a unit of work, and
 * query helpers for sorting and paging. Reads go through AsQueryable, which hides soft-deleted
 * rows, so IsAnyAsync and GetFirstAsync skip them too. Inserts stamp CreateBy and both times, and
 * AsUpdateable stamps ModifyBy and ModifyTime. The repositories and the unit of work take the same
 * scoped SqlSugarClient, so a transaction that the unit of work begins covers the repository
 * writes made in that request.
 */
using System.Linq.Expressions;
using Furion.DatabaseAccessor;
using Mapster;
using Rendanix.Model;
using Rendanix.Model.Request;
using Rendanix.Service;
using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar
{
    /// <summary>
    /// SqlSugar 仓储接口
    /// </summary>
    public interface ISqlSugarRepository<T> where T : EntityBase, new()
    {
        ISugarQueryable<T> AsQueryable();

        Task<bool> IsAnyAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default);

        Task<T> GetFirstAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default);

        Task<bool> InsertAsync(T entity, CancellationToken cancellationToken = default);

        Task<bool> InsertAsync(List<T> entities, CancellationToken cancellationToken = default);

        Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> where, bool appendColumnsByDataFilter = false, CancellationToken cancellationToken = default);

        Updateable<TEntity> AsUpdateable<TEntity>(TEntity entity) where TEntity : EntityBase, new();

        Task<bool> DeleteAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default);

        Task<int> FakeDeleteUserAsync(T entity, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// SqlSugar 仓储：查询不含已删除记录，写入时记录操作人与时间
    /// </summary>
    public class SqlSugarRepository<T>(IServiceProvider serviceProvider, SqlSugarClient db) : ISqlSugarRepository<T> where T : EntityBase, new()
    {
        /// <summary>
        /// Resolved with GetService, which gives null for an unregistered service, and every use is
        /// null-conditional. When the UserId claim is missing, UserManager gives 0, so CreateBy and
        /// ModifyBy become 0 rather than null.
        /// </summary>
        private readonly IUserManager _userManager = serviceProvider.GetService<IUserManager>();

        public ISugarQueryable<T> AsQueryable() => db.Queryable<T>().Where(x => !x.IsDeleted);

        public Task<bool> IsAnyAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default) => AsQueryable().Where(where).AnyAsync(cancellationToken);

        public Task<T> GetFirstAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default) => AsQueryable().FirstAsync(where, cancellationToken);

        /// <summary>
        /// Wraps the single entity in a list so that both overloads share the stamping.
        /// </summary>
        public Task<bool> InsertAsync(T entity, CancellationToken cancellationToken = default) => InsertAsync([entity], cancellationToken);

        public async Task<bool> InsertAsync(List<T> entities, CancellationToken cancellationToken = default)
        {
            entities.ForEach(x =>
            {
                x.CreateBy = _userManager?.UserId;
                // CreateTime and ModifyTime get the same local time, and ModifyBy stays unset on
                // insert.
                x.CreateTime = x.ModifyTime = DateTime.Now;
            });
            return await db.Insertable(entities).ExecuteCommandAsync(cancellationToken) > 0;
        }

        /// <summary>
        /// Sets only the members assigned in the columns expression, on every row matching where.
        /// It neither stamps ModifyBy or ModifyTime nor leaves out soft-deleted rows, because it
        /// does not go through AsQueryable.
        /// </summary>
        public async Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> where, bool appendColumnsByDataFilter = false, CancellationToken cancellationToken = default)
            => await db.Updateable<T>().SetColumns(columns, appendColumnsByDataFilter).Where(where).ExecuteCommandAsync(cancellationToken) > 0;

        /// <summary>
        /// Stamps the audit fields on the caller's own object before handing it to SqlSugar, so
        /// that object carries the new ModifyTime afterwards; the caller still picks the columns
        /// and runs ExecuteCommandAsync.
        /// </summary>
        public Updateable<TEntity> AsUpdateable<TEntity>(TEntity entity) where TEntity : EntityBase, new()
        {
            entity.ModifyBy = _userManager?.UserId;
            entity.ModifyTime = DateTime.Now;
            return db.Updateable(entity);
        }

        /// <summary>
        /// Removes the matching rows for good, soft-deleted ones included, and reports true
        /// whatever the row count, even when nothing matched.
        /// </summary>
        public async Task<bool> DeleteAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default)
        {
            await db.Deleteable<T>().Where(where).ExecuteCommandAsync(cancellationToken);
            return true;
        }

        /// <summary>
        /// Soft-deletes by saving the whole entity with IsDeleted set, so any other field the
        /// caller changed on it is written too; the result is the affected row count.
        /// </summary>
        public Task<int> FakeDeleteUserAsync(T entity, CancellationToken cancellationToken = default)
        {
            entity.IsDeleted = true;
            return AsUpdateable(entity).ExecuteCommandAsync(cancellationToken);
        }
    }

    /// <summary>
    /// SqlSugar 工作单元
    /// </summary>
    public class SqlSugarUnitOfWork(SqlSugarClient db) : IUnitOfWork
    {
        /// <summary>
        /// The transaction lives on the shared scoped client, so it must begin before the
        /// repository calls of the request, and commit or rollback ends it.
        /// </summary>
        public void BeginTransaction() => db.BeginTran();

        public void CommitTransaction() => db.CommitTran();

        public void RollbackTransaction() => db.RollbackTran();
    }

    /// <summary>
    /// SqlSugar 查询扩展方法
    /// </summary>
    public static class SugarQueryableExtensions
    {
        /// <summary>
        /// 按请求的字段与顺序排序，未指定字段时按默认字段排序
        /// </summary>
        public static ISugarQueryable<T> OrderBuilder<T>(this ISugarQueryable<T> query, PageRequest request, string prefix, string defaultField, bool defaultDesc) where T : class
        {
            // Example: Field "Title" with Order "asc" and prefix "" sorts by Title ascending. With
            // Field blank, the query sorts by prefix plus defaultField, descending when
            // defaultDesc is true.
            var byRequest = !string.IsNullOrWhiteSpace(request.Field);
            var desc = byRequest ? string.Equals(request.Order, "desc", StringComparison.OrdinalIgnoreCase) : defaultDesc;
            return query.OrderByPropertyName(prefix + (byRequest ? request.Field : defaultField), desc ? OrderByType.Desc : OrderByType.Asc);
        }

        /// <summary>
        /// 分页查询并转换为结果类型
        /// </summary>
        public static async Task<IPagedList<TResult>> ToPagedListAsync<T, TResult>(this ISugarQueryable<T> query, PageRequest request, CancellationToken cancellationToken = default) where T : class
        {
            // Counts before paging so that TotalCount covers every matching row, which runs the
            // query twice. Example: PageIndex 2 with PageSize 20 skips 20 rows and takes rows 21
            // to 40.
            var total = await query.CountAsync(cancellationToken);
            var items = await query.Skip((request.PageIndex - 1) * request.PageSize).Take(request.PageSize).ToListAsync(cancellationToken);
            // Mapster converts to TResult only after loading, so the page is read as full
            // entities.
            return new PagedList<TResult>(request.PageIndex, request.PageSize, total, items.Adapt<List<TResult>>());
        }
    }
}
