// Stand-in for the Azure DevOps .NET client packages (Microsoft.TeamFoundationServer.Client and
// Microsoft.VisualStudio.Services.Client), which no registry here serves. It holds only the members
// that the tool calls, and each call is a real Azure DevOps REST call on the organization URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.VisualStudio.Services.Common
{
    public abstract class FederatedCredential
    {
    }

    public class VssBasicCredential : FederatedCredential
    {
        internal readonly string UserName;
        internal readonly string Password;

        public VssBasicCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        private readonly Uri _baseUrl;
        private readonly FederatedCredential _credential;

        public VssConnection(Uri baseUrl, FederatedCredential credential)
        {
            _baseUrl = baseUrl;
            _credential = credential;
        }

        public T GetClient<T>()
        {
            return (T)Activator.CreateInstance(typeof(T), _baseUrl, _credential);
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        /// <summary>
        /// Only Add exists in this stub; the real enum also has Remove, Replace, Move, Copy and
        /// Test.
        /// </summary>
        Add
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        [JsonPropertyName("op")]
        public Microsoft.VisualStudio.Services.WebApi.Patch.Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }

    public class AttachmentReference
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public IDictionary<string, object> Fields { get; set; }
        public IList<WorkItemRelation> Relations { get; set; }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public enum WorkItemExpand
    {
        /// <summary>
        /// Only All exists in this stub; the real enum also has None, Relations, Fields and Links.
        /// </summary>
        All
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };

        private readonly string _organizationUrl;
        private readonly HttpClient _http = new HttpClient();

        public WorkItemTrackingHttpClient(Uri baseUrl, FederatedCredential credential)
        {
            _organizationUrl = baseUrl.ToString().TrimEnd('/');
            // Only a VssBasicCredential works here, and any other credential fails this cast,
            // whereas the real client accepts other credential kinds.
            VssBasicCredential basic = (VssBasicCredential)credential;
            string userAndPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(basic.UserName + ":" + basic.Password));
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", userAndPassword);
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql)
        {
            return SendAsync<WorkItemQueryResult>(HttpMethod.Post, "wiql", JsonContent(wiql, "application/json"));
        }

        public Task<AttachmentReference> CreateAttachmentAsync(string fileName)
        {
            ByteArrayContent content = new ByteArrayContent(File.ReadAllBytes(fileName));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return SendAsync<AttachmentReference>(HttpMethod.Post, "attachments?fileName=" + Uri.EscapeDataString(Path.GetFileName(fileName)), content);
        }

        public Task<WorkItem> GetWorkItemAsync(int id, WorkItemExpand expand)
        {
            return SendAsync<WorkItem>(HttpMethod.Get, "workitems/" + id + "?$expand=" + expand.ToString().ToLowerInvariant(), null);
        }

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            return SendAsync<WorkItem>(HttpMethod.Patch, "workitems/" + id, JsonContent(document, "application/json-patch+json"));
        }

        private static HttpContent JsonContent(object value, string mediaType)
        {
            return new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, mediaType);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content)
        {
            // No api-version query parameter is sent, which the real client adds to its requests.
            HttpRequestMessage request = new HttpRequestMessage(method, _organizationUrl + "/_apis/wit/" + path) { Content = content };
            HttpResponseMessage response = await _http.SendAsync(request);
            // A failed call throws HttpRequestException here, whereas the real client throws its
            // own VssException types.
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonOptions);
        }
    }
}
