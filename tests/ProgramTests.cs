using AzureDevOpsServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DevOpsBatchAttachmentTool.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Console.Out is restored in finally, so a Main that throws does not leave later tests
        /// writing into this StringWriter; in that case the exception propagates and the captured
        /// text is not returned.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void OtherThanThreeArgumentsLogsTheUsageLine()
        {
            Assert.Contains("Usage: Must supply 3 agruments", RunMain("a", "b"));
        }

        [Fact]
        public void EmptyTokenThrowsArgumentException()
        {
            // The token is whitespace only, not empty, so this passes only if Main also rejects
            // blank tokens.
            Assert.Throws<ArgumentException>(() => Program.Main(new[] { "folder", "http://localhost", " " }));
        }

        [Fact]
        public async Task AttachesNewFilesToTheirBusinessRequestOnce()
        {
            // The sample's Business Request 1 (dbid 33554433) already holds minutes.txt; dbid
            // 33554499 belongs to a Task only; Business Request 4 has no dbid. The source's name
            // holds a digit, and a.txt lies in no record folder.
            WebApplication server = Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--workitems", Path.Combine(AppContext.BaseDirectory, "workitems.json"), "--token", "secret" });
            // Port 0 lets the OS pick a free port, and server.Urls is read only after StartAsync,
            // once the bound address is known.
            await server.StartAsync();
            try
            {
                string url = server.Urls.First();
                // The fixed temp folder is deleted first so that files left by an earlier run
                // cannot change the counts asserted below.
                string source = Path.Combine(Path.GetTempPath(), "batchattachmentsjob1");
                if (Directory.Exists(source))
                {
                    Directory.Delete(source, true);
                }
                foreach (string file in new[] { "33554433/scans/page.txt", "33554433/minutes.txt", "33554499/task.txt", "a.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file)));
                    File.WriteAllText(Path.Combine(source, file), file);
                }

                string log = RunMain(source, url, "secret");

                WorkItemTrackingHttpClient client = new VssConnection(new Uri(url), new VssBasicCredential(string.Empty, "secret")).GetClient<WorkItemTrackingHttpClient>();
                WorkItem item = await client.GetWorkItemAsync(1, expand: WorkItemExpand.All);
                // Item 1 already held minutes.txt, and the run appends scans/page.txt as its one
                // new attachment, so it comes last; the attachment name keeps the subfolder path
                // relative to the dbid folder.
                Assert.Equal(new[] { "minutes.txt", "scans/page.txt" }, item.Relations.Where(r => r.Rel == "AttachedFile").Select(r => r.Attributes["name"].ToString()));
                Assert.StartsWith(url + "/_apis/wit/attachments/", item.Relations.Last().Url);
                Assert.Null((await client.GetWorkItemAsync(4, expand: WorkItemExpand.All)).Relations);
                Assert.Contains("Total files found in path: 4", log);
                Assert.Contains("Total Files attached this run: 1", log);
                Assert.Contains("Total CQDbid not found: 1", log);
                Assert.Contains("WorkItem not found for CQdbid  33554499", log);
                // A refused token stops the job instead of counting every dbid as not found.
                Assert.Throws<AggregateException>(() => Program.Main(new[] { source, url, "wrong" }));
            }
            finally
            {
                await server.StopAsync();
            }
        }
    }
}
