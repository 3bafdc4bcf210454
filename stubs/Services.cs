// Stand-ins for the services around this one: the user service (users and their organisation ids
// from the Users setting), the online-user push service (a log line a recipient) and CAP's message
// broker (no transport is served here): it logs each message, and nothing in this program subscribes.
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Rendanix.Service;

namespace Rendanix.Service
{
    public class UserClient(IConfiguration configuration) : IUserClient
    {
        public Task<List<long>> GetUserIdsAsync(long? orgId, CancellationToken cancellationToken = default)
            => Task.FromResult(configuration.GetSection("Users").GetChildren()
                .Where(u => orgId == null || u.Value == orgId.ToString()).Select(u => long.Parse(u.Key)).ToList());
    }

    public class OnlineUserClient(ILogger<OnlineUserClient> logger) : IOnlineUserClient
    {
        public Task<bool> PublishNoticeAsync(Rendanix.Model.Request.PublishNoticeRequest request, CancellationToken cancellationToken = default)
        {
            request.Recipients.ForEach(u => logger.LogInformation("Notice {Id} '{Title}' pushed to user {UserId}", request.Id, request.Title, u));
            return Task.FromResult(request.Recipients.Count > 0);
        }
    }
}

namespace DotNetCore.CAP
{
    public class LogTransport(ILogger<LogTransport> logger) : ITransport
    {
        public BrokerAddress BrokerAddress => new("Log", null);

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            logger.LogInformation("CAP message {Name}: {Body}", message.GetName(), System.Text.Encoding.UTF8.GetString(message.Body.Span));
            return Task.FromResult(OperateResult.Success);
        }
    }

    public class NoConsumerClientFactory : IConsumerClientFactory
    {
        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
            => throw new NotSupportedException("Nothing in this program subscribes to CAP messages.");
    }

    public class LogBrokerOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("Log"));
            services.AddSingleton<ITransport, LogTransport>();
            services.AddSingleton<IConsumerClientFactory, NoConsumerClientFactory>();
        }
    }
}
