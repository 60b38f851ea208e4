/*
 * Runs BacklogService against a LocalServer and checks the recorded method, path with query, and
 * body of each HTTP call. In every case here the key travels as the apiKey query parameter, and
 * issue fields go as a URL-encoded form. Tests share one service instance but each uses its own
 * server.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class BacklogServiceTests
    {
        private readonly BacklogService _backlog = new BacklogService();

        [Fact]
        public async Task CreatingAnIssuePostsTheFormAndReturnsTheIssueKey()
        {
            using (var server = new LocalServer(body: "{\"issueKey\":\"PRJ-12\"}"))
            {
                // The arguments are server url, key, project id, summary, description, issue type,
                // priority and due date, which map to the form fields checked below.
                string key = await _backlog.CreateIssueAsync(server.Url, "K", "100", "表紙", "説明", "2", "3", "2026-12-20");

                Assert.Equal("PRJ-12", key);
                var request = server.Requests.Single();
                Assert.Equal(("POST", "/api/v2/issues?apiKey=K"), (request.Method, request.PathAndQuery));
                // Splitting on & and decoding each pair makes the assertion check the order of the
                // fields as well as their values.
                var form = request.Body.Split('&').Select(WebUtility.UrlDecode);
                Assert.Equal(new[] { "projectId=100", "summary=表紙", "description=説明", "issueTypeId=2", "priorityId=3", "dueDate=2026-12-20" }, form);
            }
        }

        [Fact]
        public async Task UrlsHaveOneSlashAroundTheApiPathAndKeepAQuery()
        {
            using (var server = new LocalServer())
            {
                // A trailing slash on the base url and no slash both give one slash before api/v2.
                // A key that already carries a query gets apiKey appended with & rather than ?.
                await _backlog.GetProjectAsync(server.Url + "/", "K", "PRJ");
                await _backlog.GetProjectAsync(server.Url, "K", "PRJ?all=true");

                Assert.Equal(new[] { "/api/v2/projects/PRJ?apiKey=K", "/api/v2/projects/PRJ?all=true&apiKey=K" },
                    server.Requests.Select(r => r.PathAndQuery));
            }
        }

        [Fact]
        public async Task UpdatingAnIssueSendsOnlyTheGivenFieldsAndNothingWhenNoneIsGiven()
        {
            using (var server = new LocalServer())
            {
                // With no optional field given, no request goes out at all, so Single() only sees
                // the second call.
                await _backlog.UpdateIssueAsync(server.Url, "K", "PRJ-1");
                await _backlog.UpdateIssueAsync(server.Url, "K", "PRJ-1", assigneeId: "55", statusId: "3");

                var request = server.Requests.Single();
                Assert.Equal(("PATCH", "/api/v2/issues/PRJ-1?apiKey=K", "assigneeId=55&statusId=3"), request);
            }
        }

        [Fact]
        public async Task TheConnectionTestFailsOnAnErrorStatusOrARefusedConnection()
        {
            using (var server = new LocalServer(401))
            {
                Assert.False(await _backlog.TestConnectionAsync(server.Url, "K"));
            }
            // FreePort hands back a port it has just released, so the connection is refused.
            // TestConnectionAsync must return false here instead of throwing.
            Assert.False(await _backlog.TestConnectionAsync("http://127.0.0.1:" + LocalServer.FreePort(), "K"));
            using (var server = new LocalServer())
            {
                Assert.True(await _backlog.TestConnectionAsync(server.Url, "K"));
                // A successful check is a single GET of the space endpoint.
                Assert.Equal("/api/v2/space?apiKey=K", server.Requests.Single().PathAndQuery);
            }
        }
    }
}
