/*
 * Sets up Serilog logging to the console and to a file that rolls every hour. With exactly three
 * arguments (source path, organization url, token) it runs one batch over the source and then logs
 * the totals and each id that was not found. Any other argument count only logs the usage text.
 */
using Serilog;
using System;
using System.IO;

namespace DevOpsBatchAttachmentTool
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Debug is the minimum level, but events from Microsoft sources start at Information.
            // The file path is relative to the working directory, 31 files are kept, and each is
            // capped at 1073741824 bytes.
            Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(@"..\File\log.txt", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", retainedFileCountLimit: 31, rollingInterval: RollingInterval.Hour, fileSizeLimitBytes: 1073741824)
            
            .CreateLogger();
            if (args.Length == 3)
            {
                string source = args[0];
                string url = args[1];
                string personalAccessToken = args[2];

                // The constructor connects at once and throws on a blank url or token.
                BatchAttachments batchAttachments = new BatchAttachments(source, url, personalAccessToken);

                batchAttachments.MatchWorkItem(source);
                Log.Information(string.Format("Job Done Total files found in path: {0}",batchAttachments.TotalFiles));
                // Counts distinct ids, not files, since the set holds each id once.
                Log.Information(string.Format("Total CQDbid not found: {0}", batchAttachments._cQdbidNotFound.Count)) ;
                Log.Information(string.Format("Total Files attached this run: {0}",batchAttachments.AttachedItemCount));
                foreach (var cQDbId in batchAttachments._cQdbidNotFound)
                {
                    Log.Information("WorkItem not found for CQdbid  " + cQDbId);
                }

            }
            else
            {
                Log.Information("Usage: Must supply 3 agruments {sourcePath} path to files,  {orgUrl} Url to DevOps Ogranization,  {personalAccessToken} Personal Access Token created in DevOps");
            }
        }
    }
}
