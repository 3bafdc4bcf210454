/*
 * Integration tests that run the whole web app in memory through WebApplicationFactory and call
 * the notice endpoints over HTTP. Call sends each request as a chosen user through X-User headers,
 * which App.User turns into claims, and user 9 is the only super admin. xUnit builds a new
 * instance for each test, so each test gets its own random title. Rows left in the shared database
 * by other tests or runs therefore do not match the title filters that the assertions use. Sync is
 * tested by resolving INoticeService directly once CAP's bootstrapper has started.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Rendanix.Model.Request;
using Rendanix.Notification.Request;
using Rendanix.Notification.Service;
using Xunit;

namespace Backend.Tests
{
    public class NoticeServiceTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly string _title = Guid.NewGuid().ToString("N");

        private async Task<string> Call(int userId, string action, object body = null, string method = null)
        {
            // With no method given, a body makes the request a POST and no body makes it a GET;
            // DELETE has to be passed explicitly.
            var request = new HttpRequestMessage(new(method ?? (body == null ? "GET" : "POST")), "api/notif/NoticeService/" + action);
            request.Content = JsonContent.Create(body);
            request.Headers.Add("X-User-UserId", userId.ToString());
            request.Headers.Add("X-User-SuperAdmin", userId == 9 ? "true" : "false");
            return await (await factory.CreateClient().SendAsync(request)).Content.ReadAsStringAsync();
        }

        private async Task<long> Add(string title)
        {
            Assert.Equal("true", await Call(1, "Set", new { title }));
            // Finds the new notice's id by listing with its unique title and taking the first
            // element, so that title must match only this notice.
            return JsonDocument.Parse(await Call(1, "GetList?title=" + title)).RootElement[0].GetProperty("id").GetInt64();
        }

        [Fact]
        public async Task SetGetPageListAndSetStatus()
        {
            var (a, b) = (await Add(_title + "a"), await Add(_title + "b"));
            // Set with an id edits the notice: a's title becomes the bare _title, which still
            // matches the title filter and sorts before b's title, which ends in "b".
            Assert.Equal("true", await Call(1, "Set", new { id = a, title = _title, content = "new" }));
            Assert.Contains("\"content\":\"new\"", await Call(1, $"Get?id={a}"));
            // GetList returns a before b, Page by default returns b before a, and sorting by Title
            // ascending brings a first again. User 2 is not the author and sees neither notice in
            // Page.
            Assert.Matches($"\"id\":{a},.*\"id\":{b},", await Call(1, "GetList?title=" + _title));
            Assert.Matches($"\"id\":{b},.*\"id\":{a},", await Call(1, "Page?title=" + _title));
            Assert.Matches($"\"id\":{a},.*\"id\":{b},", await Call(1, $"Page?title={_title}&field=Title&order=asc"));
            Assert.DoesNotContain(_title, await Call(2, "Page?title=" + _title));
            Assert.Equal("true", await Call(1, "SetStatus", new { id = a, status = 1 }));
            Assert.Contains("\"status\":1", await Call(1, $"Get?id={a}"));
            // Status 9 is no NoticeStatus member, and the response must carry D3016.
            Assert.Contains("D3016", await Call(1, "SetStatus", new { id = a, status = 9 }));
        }

        [Fact]
        public async Task PublishReachesTheChosenUsersUntilReadOrDeleted()
        {
            var id = await Add(_title);
            // Publishes to user 2 by id and to scope 20. The next lines check that user 3 receives
            // the notice and that the author, user 1, does not.
            Assert.Equal("true", await Call(1, "Publish", new { id, recipients = new[] { 2 }, recipientScopes = new[] { 20 } }));
            Assert.DoesNotContain(_title, await Call(1, "GetUnReadList"));
            Assert.Contains(_title, await Call(2, "GetUnReadList"));
            Assert.Contains(_title, await Call(3, "GetUnReadList"));
            Assert.Contains($"\"noticeId\":{id},\"noticeTitle\":\"{_title}\"", await Call(3, "GetPageReceived?title=" + _title));
            Assert.Equal("true", await Call(3, "SetRead", new { id }));
            Assert.DoesNotContain(_title, await Call(3, "GetUnReadList"));
            Assert.Equal("true", await Call(1, $"Delete?id={id}", method: "DELETE"));
            Assert.DoesNotContain(_title, await Call(3, "GetPageReceived?title=" + _title) + await Call(1, "GetList?title=" + _title));
            // A second delete of the same id must fail with D1002, the record-not-found code.
            Assert.Contains("D1002", await Call(1, $"Delete?id={id}", method: "DELETE"));
        }

        [Fact]
        public async Task SyncAddsUpdatesAndDeletes()
        {
            var bootstrapper = factory.Services.GetRequiredService<IBootstrapper>();
            // Polls up to 100 times at 100 ms, about ten seconds, until CAP's bootstrapper reports
            // it has started.
            for (var i = 0; i < 100 && !bootstrapper.IsStarted; i++) await Task.Delay(100);
            // A scope is needed because the notice service and the repositories under it are
            // registered as scoped.
            var service = factory.Services.CreateScope().ServiceProvider.GetRequiredService<INoticeService>();
            // Id and BusinessId start at 0. The test reads request.BusinessId after the syncs, so
            // it expects the service to fill it in and super admin 9 to see that id with the
            // updated title.
            var request = new SyncRequest<SetNoticeRequest> { Data = new() { Title = _title }, ResultEventId = _title };
            Assert.True(await service.SyncAsync(request));
            request.Data.Title += "x";
            Assert.True(await service.SyncAsync(request));
            Assert.Contains($"\"id\":{request.BusinessId},\"title\":\"{_title}x\"", await Call(9, "GetList?title=" + _title));
            // With IsDeleted set, the same request must remove the notice, leaving an empty JSON
            // array for the title.
            request.IsDeleted = true;
            Assert.True(await service.SyncAsync(request));
            Assert.Equal("[]", await Call(9, "GetList?title=" + _title));
        }
    }
}
