/*
 * Thin client for a project-tracking web API under the /api/v2/ path. Each method builds a URL
 * from the space address, an endpoint and an API key, sends one request through a shared
 * HttpClient and parses the JSON reply. Reads return the parsed array or object, creation returns
 * the new issue key, and updates and comments return nothing. Except for the connection test, a
 * non-success status throws.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ProofreadingApp.Services
{
    public class BacklogService
    {
        /// <summary>
        /// One client reused for every request made by this instance.
        /// </summary>
        private readonly HttpClient _client;

        public BacklogService()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// Joins the parts and appends the key as a query parameter. For space "S/" and endpoint
        /// "/issues?count=5" the result is "S/api/v2/issues?count=5&amp;apiKey=K"; with endpoint
        /// "projects" the key follows a "?" instead. Nothing is URL-encoded, so the inputs must
        /// already be fit to place in a URL.
        /// </summary>
        private string GetApiUrl(string spaceUrl, string endpoint, string apiKey)
        {
            spaceUrl = spaceUrl.TrimEnd('/');
            string separator = endpoint.Contains("?") ? "&" : "?";
            return spaceUrl + "/api/v2/" + endpoint.TrimStart('/') + separator + "apiKey=" + apiKey;
        }

        /// <summary>
        /// Reports only whether the space request returned a 2xx status. Network errors, bad URLs
        /// and any other exception all yield false instead of propagating.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string spaceUrl, string apiKey)
        {
            try 
            {
                var response = await _client.GetAsync(GetApiUrl(spaceUrl, "space", apiKey));
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<JArray> GetProjectsAsync(string spaceUrl, string apiKey)
        {
            var response = await _client.GetAsync(GetApiUrl(spaceUrl, "projects", apiKey));
            // Throws HttpRequestException on a non-2xx status before the body is read.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            // Throws if the body is not a JSON array.
            return JArray.Parse(content);
        }

        public async Task<JObject> GetProjectAsync(string spaceUrl, string apiKey, string projectIdOrKey)
        {
            var response = await _client.GetAsync(GetApiUrl(spaceUrl, "projects/" + projectIdOrKey, apiKey));
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JObject.Parse(content);
        }

        public async Task<JArray> GetIssueTypesAsync(string spaceUrl, string apiKey, string projectIdOrKey)
        {
            var response = await _client.GetAsync(GetApiUrl(spaceUrl, "projects/" + projectIdOrKey + "/issueTypes", apiKey));
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JArray.Parse(content);
        }

        public async Task<JArray> GetPrioritiesAsync(string spaceUrl, string apiKey)
        {
            var response = await _client.GetAsync(GetApiUrl(spaceUrl, "priorities", apiKey));
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JArray.Parse(content);
        }

        /// <summary>
        /// Posts all six fields as a form body whether or not each is set. It returns the issueKey
        /// from the reply, or null when the reply has no such field.
        /// </summary>
        public async Task<string> CreateIssueAsync(string spaceUrl, string apiKey, string projectId, string summary, string description, string issueTypeId, string priorityId, string dueDate)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>
            {
                { "projectId", projectId },
                { "summary", summary },
                { "description", description },
                { "issueTypeId", issueTypeId },
                { "priorityId", priorityId },
                { "dueDate", dueDate }
            };

            var content = new FormUrlEncodedContent(values);
            var response = await _client.PostAsync(GetApiUrl(spaceUrl, "issues", apiKey), content);
            response.EnsureSuccessStatusCode();
            var resContent = await response.Content.ReadAsStringAsync();
            var json = JObject.Parse(resContent);
            return json["issueKey"]?.ToString();
        }

        public async Task UpdateIssueAsync(string spaceUrl, string apiKey, string issueKey, string summary = null, string dueDate = null, string assigneeId = null, string statusId = null)
        {
            var values = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Only non-null arguments are added, so null leaves a field out of the request while
            // an empty string is still sent.
            if (summary != null) values.Add(new System.Collections.Generic.KeyValuePair<string, string>("summary", summary));
            if (dueDate != null) values.Add(new System.Collections.Generic.KeyValuePair<string, string>("dueDate", dueDate));
            if (assigneeId != null) values.Add(new System.Collections.Generic.KeyValuePair<string, string>("assigneeId", assigneeId));
            if (statusId != null) values.Add(new System.Collections.Generic.KeyValuePair<string, string>("statusId", statusId));

            // With nothing to change, no request is made at all.
            if (values.Count == 0) return;

            var content = new FormUrlEncodedContent(values);
            // The PATCH method is built from its name, and the fields go as a form body.
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), GetApiUrl(spaceUrl, "issues/" + issueKey, apiKey)) { Content = content };
            var response = await _client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        public async Task AddCommentAsync(string spaceUrl, string apiKey, string issueKey, string contentText)
        {
            var values = new System.Collections.Generic.Dictionary<string, string> { { "content", contentText } };
            var content = new FormUrlEncodedContent(values);
            // Sends the text as the single form field content to the issue's comments endpoint.
            var response = await _client.PostAsync(GetApiUrl(spaceUrl, "issues/" + issueKey + "/comments", apiKey), content);
            response.EnsureSuccessStatusCode();
        }
    }
}
