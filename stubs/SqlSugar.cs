// Stand-in for the SqlSugar ORM (not served here): the calls that the project makes, handed on to
// EF Core on PostgreSQL. Like SqlSugar it tracks nothing between writes.
using System.Linq.Expressions;
using System.Reflection;
using Mapster;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar
{
    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
    }

    public enum OrderByType { Asc, Desc }

    public enum NavigateType { OneToOne }

    [AttributeUsage(AttributeTargets.Property)]
    public class NavigateAttribute(NavigateType navigateType, string name) : Attribute
    {
        public NavigateType NavigateType => navigateType;
        public string Name => name;
    }

    public class SqlSugarClient(ConnectionConfig config) : DbContext
    {
        private static readonly List<Type> EntityTypes = new();

        public SqlSugarClient CodeFirst => this;

        /// <summary>
        /// EnsureCreated builds the schema only when the database has no tables, so a new entity
        /// type is not added to an existing database; SqlSugar's InitTables creates missing tables
        /// and columns.
        /// </summary>
        public void InitTables(params Type[] entityTypes)
        {
            EntityTypes.AddRange(entityTypes);
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseNpgsql(config.ConnectionString);

        protected override void OnModelCreating(ModelBuilder modelBuilder) => EntityTypes.ForEach(t => modelBuilder.Entity(t));

        public ISugarQueryable<T> Queryable<T>() where T : class => new SugarQueryable<T>(Set<T>().AsNoTracking());

        public SugarCommand Insertable<T>(List<T> entities) where T : class => new(ct =>
        {
            AddRange(entities);
            return SaveAsync(ct);
        });

        public Updateable<T> Updateable<T>(T entity = null) where T : class => new(this, entity);

        public Deleteable<T> Deleteable<T>() where T : class => new(this);

        public void BeginTran() => Database.BeginTransaction();

        public void CommitTran() => Database.CommitTransaction();

        public void RollbackTran() => Database.RollbackTransaction();

        internal async Task<int> SaveAsync(CancellationToken cancellationToken)
        {
            var rows = await SaveChangesAsync(cancellationToken);
            ChangeTracker.Clear();
            return rows;
        }
    }

    public class SugarCommand(Func<CancellationToken, Task<int>> command)
    {
        public Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default) => command(cancellationToken);
    }

    public class Deleteable<T>(SqlSugarClient db) where T : class
    {
        public SugarCommand Where(Expression<Func<T, bool>> where) => new(ct => db.Set<T>().Where(where).ExecuteDeleteAsync(ct));
    }

    public class Updateable<T>(SqlSugarClient db, T entity) where T : class
    {
        private Expression<Func<T, T>> _columns;
        private bool _ignoreNullColumns;

        public Updateable<T> ReSetValue(Action<T> setValue)
        {
            setValue(entity);
            return this;
        }

        /// <summary>
        /// Only ignoreAllNullColumns is used; SqlSugar also skips columns holding default values
        /// when ignoreAllDefaultValue is true.
        /// </summary>
        public Updateable<T> IgnoreColumns(bool ignoreAllNullColumns, bool isOffIdentity = false, bool ignoreAllDefaultValue = false)
        {
            _ignoreNullColumns = ignoreAllNullColumns;
            return this;
        }

        public Updateable<T> SetColumns(Expression<Func<T, T>> columns, bool appendColumnsByDataFilter = false)
        {
            _columns = columns;
            return this;
        }

        /// <summary>
        /// Loads each matching row, applies the assigned members in memory and saves, where
        /// SqlSugar sends one UPDATE. A row whose values do not change is not counted, so the
        /// result can be 0 even though rows matched.
        /// </summary>
        public SugarCommand Where(Expression<Func<T, bool>> where) => new(async ct =>
        {
            var set = _columns.Compile();
            var members = ((MemberInitExpression)_columns.Body).Bindings.Select(b => (PropertyInfo)b.Member).ToList();
            foreach (var item in await db.Set<T>().Where(where).ToListAsync(ct))
            {
                var values = set(item);
                members.ForEach(m => m.SetValue(item, m.GetValue(values)));
            }
            return await db.SaveAsync(ct);
        });

        public Task<int> ExecuteCommandAsync(CancellationToken cancellationToken = default)
        {
            foreach (var property in db.Attach(entity).Properties.Where(p => !p.Metadata.IsPrimaryKey()))
            {
                property.IsModified = !(_ignoreNullColumns && property.CurrentValue == null);
            }
            return db.SaveAsync(cancellationToken);
        }
    }

    public interface ISugarQueryable<T> where T : class
    {
        IQueryable<T> Query { get; }

        ISugarQueryable<T> Where(Expression<Func<T, bool>> where) => new SugarQueryable<T>(Query.Where(where));

        ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> where) => isWhere ? Where(where) : this;

        ISugarQueryable<T> Includes<TProperty>(Expression<Func<T, TProperty>> include) => new SugarQueryable<T>(Query.Include(include));

        ISugarQueryable<T> OrderBy<TKey>(Expression<Func<T, TKey>> key, OrderByType type = OrderByType.Asc)
            => new SugarQueryable<T>(type == OrderByType.Desc ? Query.OrderByDescending(key) : Query.OrderBy(key));

        ISugarQueryable<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key) => OrderBy(key, OrderByType.Desc);

        ISugarQueryable<T> OrderByPropertyName(string propertyName, OrderByType type) => OrderBy(x => EF.Property<object>(x, propertyName), type);

        ISugarQueryable<T> Skip(int count) => new SugarQueryable<T>(Query.Skip(count));

        ISugarQueryable<T> Take(int count) => new SugarQueryable<T>(Query.Take(count));

        ISugarQueryable<TResult> Select<TResult>() where TResult : class => new SugarQueryable<TResult>(Query.ProjectToType<TResult>());

        Task<bool> AnyAsync(CancellationToken cancellationToken = default) => Query.AnyAsync(cancellationToken);

        Task<int> CountAsync(CancellationToken cancellationToken = default) => Query.CountAsync(cancellationToken);

        Task<T> FirstAsync(CancellationToken cancellationToken = default) => Query.FirstOrDefaultAsync(cancellationToken);

        Task<T> FirstAsync(Expression<Func<T, bool>> where, CancellationToken cancellationToken = default) => Where(where).FirstAsync(cancellationToken);

        Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) => Query.ToListAsync(cancellationToken);
    }

    public record SugarQueryable<T>(IQueryable<T> Query) : ISugarQueryable<T> where T : class;
}
