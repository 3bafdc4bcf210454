/*
 * Starts the notice web service. It registers controllers with the Furion filters, one scoped
 * SqlSugar client that the repositories and the unit of work of a request share, the user and
 * notice services, and CAP on the same PostgreSQL database. The Notice and NoticeUser tables are
 * initialised before the app is built and starts serving.
 */
using DotNetCore.CAP;
using Furion;
using Furion.DatabaseAccessor;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.Notification.DataEntity;
using Rendanix.Notification.Service;
using Rendanix.Service;
using SqlSugar;

// Npgsql's legacy timestamp behaviour lets DateTime values of any Kind be stored, such as the
// local DateTime.Now stamps that the repository writes.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
var builder = WebApplication.CreateBuilder(args);
var config = new ConnectionConfig { ConnectionString = builder.Configuration.GetConnectionString("Default") };
builder.Services.AddControllers().AddInject();
builder.Services.AddScoped(_ => new SqlSugarClient(config));
builder.Services.AddScoped(typeof(ISqlSugarRepository<>), typeof(SqlSugarRepository<>));
builder.Services.AddScoped<IUnitOfWork, SqlSugarUnitOfWork>();
builder.Services.AddScoped<IUserManager, UserManager>();
builder.Services.AddScoped<INoticeService, NoticeService>();
builder.Services.AddSingleton<IUserClient, UserClient>();
builder.Services.AddSingleton<IOnlineUserClient, OnlineUserClient>();
builder.Services.AddCap(options =>
{
    options.UsePostgreSql(config.ConnectionString);
    options.RegisterExtension(new LogBrokerOptionsExtension());
});

using (var db = new SqlSugarClient(config))
{
    db.CodeFirst.InitTables(typeof(Notice), typeof(NoticeUser));
}
var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program { }
