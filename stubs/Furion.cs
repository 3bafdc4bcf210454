// Stand-in for the Furion framework (not served here), on plain ASP.NET Core MVC: the dynamic API
// controller attribute, the unit of work, friendly exceptions, and App.User, which stands in for the
// sign-in service with the claims that a request sends as X-User-<claim> headers.
using System.ComponentModel;
using System.Reflection;
using System.Security.Claims;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;

namespace Furion
{
    public static class App
    {
        /// <summary>
        /// Builds a new principal from the current request's headers on every read, taking as claim
        /// type the header name after its seven-character "X-User-" prefix. Furion's App.User
        /// returns the HttpContext's own signed-in user instead.
        /// </summary>
        public static ClaimsPrincipal User => new(new ClaimsIdentity(
            (new HttpContextAccessor().HttpContext?.Request.Headers ?? new HeaderDictionary())
            .Where(h => h.Key.StartsWith("X-User-", StringComparison.OrdinalIgnoreCase))
            .Select(h => new Claim(h.Key[7..], h.Value.ToString())), "Header"));

        public static IMvcBuilder AddInject(this IMvcBuilder builder)
        {
            builder.Services.AddHttpContextAccessor();
            return builder.AddMvcOptions(o => o.Filters.Add<FriendlyExceptionFilter>());
        }
    }
}

namespace Furion.DynamicApiController
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiDescriptionSettingsAttribute(params string[] groups) : ControllerAttribute, IRouteTemplateProvider, IApiBehaviorMetadata
    {
        public string[] Groups => groups;
        public string Name { get; set; }
        public string Module { get; set; }
        public int Order { get; set; }
        string IRouteTemplateProvider.Template => Module == null ? null : $"api/{Module}/[controller]/[action]";
        int? IRouteTemplateProvider.Order => null;
        string IRouteTemplateProvider.Name => null;
    }
}

namespace Furion.DatabaseAccessor
{
    public interface IUnitOfWork
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    public class UnitOfWorkAttribute : Attribute, IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var unitOfWork = context.HttpContext.RequestServices.GetRequiredService<IUnitOfWork>();
            unitOfWork.BeginTransaction();
            if ((await next()).Exception == null)
            {
                unitOfWork.CommitTransaction();
            }
            else
            {
                unitOfWork.RollbackTransaction();
            }
        }
    }
}

namespace Furion.FriendlyException
{
    public class AppFriendlyException(string message, object errorCode) : Exception(message)
    {
        public object ErrorCode { get; } = errorCode;
    }

    public static class Oops
    {
        public static AppFriendlyException Oh(object errorCode) => new(errorCode.GetType().GetField(errorCode.ToString())
            ?.GetCustomAttribute<DescriptionAttribute>()?.Description, errorCode);
    }

    public class FriendlyExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is AppFriendlyException e)
            {
                context.Result = new BadRequestObjectResult(new { code = e.ErrorCode.ToString(), message = e.Message });
                context.ExceptionHandled = true;
            }
        }
    }
}
