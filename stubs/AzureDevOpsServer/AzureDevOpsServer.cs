// Stand-in for an Azure DevOps organization: answers, at the root of its URL and from work items
// kept in memory, the four REST calls that the client stand-in in stubs/AzureDevOpsClient makes.
// Settings through ASP.NET configuration: --urls, --workitems (a JSON file of work items to load)
// and --token (the personal access token it accepts as the Basic password).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AzureDevOpsServer
{
    public class Server
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            string token = app.Configuration["token"];
            SortedDictionary<int, JsonObject> items = new SortedDictionary<int, JsonObject>();
            foreach (JsonNode item in JsonNode.Parse(File.ReadAllText(app.Configuration["workitems"])).AsArray())
            {
                items[(int)item["id"]] = item.AsObject();
            }
            Dictionary<Guid, byte[]> attachments = new Dictionary<Guid, byte[]>();

            app.Use(async (HttpContext context, RequestDelegate next) =>
            {
                string header = context.Request.Headers.Authorization.ToString();
                string[] basic = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2) : new string[0];
                if (basic.Length != 2 || basic[1] != token)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                await next(context);
            });

            app.MapPost("/_apis/wit/wiql", (JsonObject wiql, HttpRequest request) =>
            {
                // Only [Field] = 'value' conditions are read, all combined as AND with exact,
                // case-sensitive comparison; other WIQL operators, OR and ORDER BY are ignored,
                // unlike Azure DevOps.
                MatchCollection conditions = Regex.Matches((string)wiql["query"], @"\[([^\]]+)\]\s*=\s*'((?:[^']|'')*)'");
                IEnumerable<JsonObject> matches = items.Values.Where(item => conditions.All(c => (item["fields"]?[c.Groups[1].Value]?.ToString() ?? "") == c.Groups[2].Value.Replace("''", "'")));
                return Results.Json(new { workItems = matches.Select(item => new { id = (int)item["id"], url = Organization(request) + "/_apis/wit/workItems/" + item["id"] }) });
            });

            app.MapPost("/_apis/wit/attachments", async (HttpRequest request) =>
            {
                Guid id = Guid.NewGuid();
                MemoryStream bytes = new MemoryStream();
                await request.Body.CopyToAsync(bytes);
                attachments[id] = bytes.ToArray();
                return Results.Json(new { id, url = Organization(request) + "/_apis/wit/attachments/" + id });
            });

            app.MapGet("/_apis/wit/workitems/{id:int}", (int id) => items.TryGetValue(id, out JsonObject item) ? Results.Json(item) : Results.NotFound());

            app.MapPatch("/_apis/wit/workitems/{id:int}", (int id, JsonArray operations) =>
            {
                if (!items.TryGetValue(id, out JsonObject item))
                {
                    return Results.NotFound();
                }
                // Only add operations on /relations/- are applied, and any other operation is
                // skipped without error, whereas Azure DevOps applies or rejects it.
                foreach (JsonNode operation in operations.Where(o => (string)o["op"] == "add" && (string)o["path"] == "/relations/-"))
                {
                    (item["relations"] ??= new JsonArray()).AsArray().Add(operation["value"].DeepClone());
                }
                return Results.Json(item);
            });
            return app;
        }

        private static string Organization(HttpRequest request)
        {
            return request.Scheme + "://" + request.Host + request.PathBase;
        }
    }
}
