/*
 * Builds MessageCard JSON and posts it to a Teams webhook URL. Each public method fixes a Japanese
 * title, body text and a list of labelled facts, then hands them to PostCardAsync, which puts all
 * facts into one section, serialises the card and awaits the POST. The returned tasks fault on
 * network errors or a non-success status, so callers must await or observe them.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProofreadingApp.Services
{
    /// <summary>
    /// Posts cards to Teams incoming webhooks through one shared HttpClient. A failed post throws.
    /// </summary>
    public static class TeamsNotifier
    {
        /// <summary>
        /// One client for the whole process reuses connections across posts instead of opening new
        /// sockets for each notification.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        public static Task SendNotificationAsync(string webhookUrl, string title, string text, string userName, string clientName, string deadline, string remarks)
        {
            // The facts appear on the card in the order given.
            return PostCardAsync(webhookUrl, title, text,
                ("依頼者", userName), ("依頼元", clientName), ("締切", deadline), ("備考", remarks));
        }

        public static Task SendReviewFinishedNotificationAsync(string webhookUrl, string projectName, string reviewerName)
        {
            return PostCardAsync(webhookUrl, "レビュー完了: " + projectName, reviewerName + "さんがレビューを終了しました。",
                ("プロジェクト", projectName), ("レビュー者", reviewerName));
        }

        public static Task SendProofreadingRequestAsync(string webhookUrl, string projectName, int pageNumber, string content, string mentionedUsers, string fromUserName)
        {
            // The page number is turned into a string because every fact value is a string.
            return PostCardAsync(webhookUrl, "校正依頼: " + projectName, content,
                ("プロジェクト", projectName), ("ページ", pageNumber.ToString()), ("依頼先", mentionedUsers), ("依頼者", fromUserName));
        }

        public static Task SendApprovalStatusChangedNotificationAsync(string webhookUrl, string projectName, string approverName, string status)
        {
            return PostCardAsync(webhookUrl, "承認状況の変更: " + projectName, approverName + "さんが承認状況を「" + status + "」に変更しました。",
                ("プロジェクト", projectName), ("承認者", approverName), ("承認状況", status));
        }

        private static async Task PostCardAsync(string webhookUrl, string title, string text, params (string Name, string Value)[] facts)
        {
            var card = new JObject
            {
                ["@type"] = "MessageCard",
                ["@context"] = "https://schema.org/extensions",
                ["summary"] = title,
                ["title"] = title,
                ["text"] = text,
                ["sections"] = new JArray(new JObject
                {
                    ["facts"] = new JArray(facts.Select(f => new JObject { ["name"] = f.Name, ["value"] = f.Value }))
                })
            };
            // Formatting.None writes the card as compact JSON, sent as UTF-8 with an
            // application/json content type.
            var content = new StringContent(card.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(webhookUrl, content);
            // A non-2xx answer throws HttpRequestException, which surfaces when the caller awaits
            // the task.
            response.EnsureSuccessStatusCode();
        }
    }
}
