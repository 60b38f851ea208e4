/*
 * Checks the MessageCard JSON that TeamsNotifier posts to a webhook by pointing each send at a
 * LocalServer that records requests. PostedCard runs a send against the server URL, requires
 * exactly one POST and parses its body. Facts flattens the first section's facts into "name=value"
 * strings so a whole fact list can be compared in order. The last test has the server answer 500
 * and expects the send to throw.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class TeamsNotifierTests
    {
        /// <summary>
        /// The server is disposed only after the body is parsed. Single fails the test if the send
        /// made no request or more than one.
        /// </summary>
        private static async Task<JObject> PostedCard(Func<string, Task> send)
        {
            using (var server = new LocalServer())
            {
                await send(server.Url);
                var request = server.Requests.Single();
                Assert.Equal("POST", request.Method);
                return JObject.Parse(request.Body);
            }
        }

        private static string[] Facts(JObject card)
        {
            // A fact named 依頼者 with value 起票者1 becomes "依頼者=起票者1". Facts in any section but the
            // first are not read.
            return card["sections"][0]["facts"].Select(f => (string)f["name"] + "=" + (string)f["value"]).ToArray();
        }

        [Fact]
        public async Task ANewProjectCardCarriesItsTitleAndDetails()
        {
            var card = await PostedCard(url => TeamsNotifier.SendNotificationAsync(url, "新しい校正依頼: 表紙", "新しい校正プロジェクトが作成されました。", "起票者1", "A社", "2026-12-20", "至急"));

            Assert.Equal(("MessageCard", "新しい校正依頼: 表紙", "新しい校正プロジェクトが作成されました。"), ((string)card["@type"], (string)card["title"], (string)card["text"]));
            Assert.Equal(new[] { "依頼者=起票者1", "依頼元=A社", "締切=2026-12-20", "備考=至急" }, Facts(card));
        }

        [Fact]
        public async Task AReviewFinishedCardNamesTheProjectAndReviewer()
        {
            var card = await PostedCard(url => TeamsNotifier.SendReviewFinishedNotificationAsync(url, "表紙", "レビュー者1"));

            Assert.Contains("表紙", (string)card["title"]);
            Assert.Equal(new[] { "プロジェクト=表紙", "レビュー者=レビュー者1" }, Facts(card));
        }

        [Fact]
        public async Task AProofreadingRequestCardCarriesThePageCommentAndMembers()
        {
            // The comment keeps its mention markup unchanged as the card text, and the page number
            // 3 becomes the fact ページ=3.
            var card = await PostedCard(url => TeamsNotifier.SendProofreadingRequestAsync(url, "表紙", 3, "@[uid:2:レビュー者1] 確認を", "レビュー者1", "起票者1"));

            Assert.Equal("@[uid:2:レビュー者1] 確認を", (string)card["text"]);
            Assert.Equal(new[] { "プロジェクト=表紙", "ページ=3", "依頼先=レビュー者1", "依頼者=起票者1" }, Facts(card));
        }

        [Fact]
        public async Task AnApprovalCardCarriesTheNewStatus()
        {
            var card = await PostedCard(url => TeamsNotifier.SendApprovalStatusChangedNotificationAsync(url, "表紙", "承認者1", "承認済み"));

            Assert.Contains("表紙", (string)card["title"]);
            Assert.Equal(new[] { "プロジェクト=表紙", "承認者=承認者1", "承認状況=承認済み" }, Facts(card));
        }

        [Fact]
        public async Task AWebhookThatFailsMakesTheSendFail()
        {
            // A 500 answer must surface as HttpRequestException from the send rather than a normal
            // return.
            using (var server = new LocalServer(500))
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => TeamsNotifier.SendReviewFinishedNotificationAsync(server.Url, "表紙", "レビュー者1"));
            }
        }
    }
}
