/*
 * Walks every file below a source folder and, for each, takes the first run of digits in its
 * top-level folder name as an id. It finds the 'Business Request' work item whose Custom.CQdbid
 * equals that id with a WIQL query, uploads the file and links it as an AttachedFile relation. A
 * file is not linked when any relation attribute already equals its relative name. The constructor
 * must run first, since it sets the static connection and client that the other methods use.
 * TotalFiles, AttachedItemCount and _cQdbidNotFound hold the run's totals for the caller.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace DevOpsBatchAttachmentTool
{
    public class BatchAttachments
    {
        /// <summary>
        /// Holds the constructor's path argument; MatchWorkItem reads its path from its own
        /// parameter, not from this field.
        /// </summary>
        public string _source;
        public string _url;
        public string _personalAccessToken;

        /// <summary>
        /// Static, so every instance shares one connection, and each new instance replaces it.
        /// </summary>
        public static VssConnection _connection { get; set; }

        /// <summary>
        /// Set by MatchWorkItem to the number of files found below the source.
        /// </summary>
        public int TotalFiles { get; set; }
        /// <summary>
        /// Raised by one for each file whose relation update returned.
        /// </summary>
        public int AttachedItemCount { get; set; }
        /// <summary>
        /// Ids whose lookup ended in a NullReferenceException; as a set it counts each id once,
        /// however many files share it.
        /// </summary>
        public HashSet<string> _cQdbidNotFound = new HashSet<string>();
        public static WorkItemTrackingHttpClient _witClient { get; set; }

        /// <summary>
        /// Throws ArgumentException on a blank url or token and rethrows any failure to build the
        /// connection, so no instance exists without a client.
        /// </summary>
        public BatchAttachments(string source, string url, string personalAccessToken)
        {
            _source = source;
            _url = url;
            _personalAccessToken = personalAccessToken;
            _connection = GetConnection(_url, _personalAccessToken);
            _witClient = _connection.GetClient<WorkItemTrackingHttpClient>();
        }
        /// <summary>
        /// Assigns the static _connection as well as returning it.
        /// </summary>
        private VssConnection GetConnection(string url, string personalAccessToken)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(personalAccessToken))
            {
                Log.Error("'url or personalAccessToken' cannot be null or whitespace", nameof(url), nameof(personalAccessToken));
                Log.Information("GetConnection had issue check url or personalAccessToken");
                throw new ArgumentException("'url or personalAccessToken' cannot be null or whitespace", nameof(url));
            }
            // The token is sent as the password of basic authentication with an empty user name.
            FederatedCredential federated = new VssBasicCredential(string.Empty, personalAccessToken);
            try
            {
                _connection = new VssConnection(new Uri(url), federated);
            }
            catch (Exception ex)
            {
                Log.Information("Problem creating Connection DevOps Check " + url + " or personalAccessToken");
                Log.Information(string.Format("Get Connection Threw : {0}", ex));
                // Rethrows with the original stack trace after logging.
                throw;
            }
            return _connection;
        }

        public void MatchWorkItem(string source)
        {
            IEnumerable<string> sourceFiles = Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories);
            Log.Information("Logger called");
            // Count() walks the tree once and the foreach walks it again, so TotalFiles comes from
            // the first pass.
            TotalFiles = sourceFiles.Count();
            foreach (string currentFile in sourceFiles)
            {
                // The path below the record's folder, or below the source for a file directly in
                // it, is the attachment's name.
                string recordPath = Path.GetRelativePath(source, currentFile);
                // For recordPath CQ123\docs\a.pdf the first separator is at index 5, so subPath is
                // docs\a.pdf and the prefix CQ123\ gives the id 123.
                string subPath = recordPath.Substring(recordPath.IndexOf(Path.DirectorySeparatorChar) + 1);

                // Takes the first run of digits in the record's folder name. With no digits, or no
                // record folder, the value is empty.
                string cQDbId = Regex.Match(recordPath.Substring(0, recordPath.Length - subPath.Length), @"\d+").Value;

                try
                {
                    Log.Information(" Looking for Matching Work Item cQdbid: " + cQDbId);
                    // A query with no match ends in a NullReferenceException from QueryByWiql, so
                    // the record lands in the catch below. An empty id is not queried, as it would
                    // match a Business Request with no CQdbid, and takes the zero branch.
                    int WorkItemId = cQDbId.Length == 0 ? 0 : QueryByWiql(cQDbId);
                    // Zero is reached only through the empty-id branch, as QueryByWiql otherwise
                    // returns an id or throws.
                    if (WorkItemId != 0)
                    {
                        Log.Information(string.Format("Found WorkItem Id: {0} Attempting Attacment", WorkItemId));
                        AddAttachment(currentFile, WorkItemId, subPath);
                    }
                    else
                    {
                        Log.Information("WorkItem Not found for " + cQDbId);
                    }

                }
                catch (NullReferenceException ex)
                {
                    // Recorded here and not in AddAttachment, which catches its own errors.
                    _cQdbidNotFound.Add(cQDbId);
                    Log.Information("WorkItem not found for cQdbid: " + cQDbId);
                    Log.Error(string.Format("Match WorkItem threw :  {0}", ex));
                }
            }
        }

        /// <summary>
        /// Uploads the file before the duplicate check, so an already-linked file is uploaded again
        /// but not linked. Blocking on .Result wraps errors in AggregateException, and the catch
        /// below logs any of them so the batch goes on.
        /// </summary>
        private void AddAttachment(string currentFile, int workItemId, string attachmentName)
        {

            try
            {
                AttachmentReference attachment = _witClient.CreateAttachmentAsync(currentFile).Result;
                Log.Information("Attachment created");
                Log.Information(string.Format("ID: {0}", attachment.Id));
                Log.Information("URL: '" + attachment.Url + "'");
                Log.Information("*********************************************************************");

                var workItem = _witClient.GetWorkItemAsync(workItemId, expand: WorkItemExpand.All).Result;
                var relations = workItem.Relations;
                // Null when the work item has no relations. True when any attribute of any
                // relation, such as a name or comment, equals the relative name.
                bool? isLinked = relations?.Any(r => r.Attributes.Any(a => a.Value.ToString() == attachmentName));

                // Both null and false mean no matching relation, so the file is linked.
                if (isLinked == false || isLinked == null)
                {
                    JsonPatchDocument patchDocument = new JsonPatchDocument
                    {
                        new JsonPatchOperation
                        {
                            // The "-" index in the JSON Patch path appends the new relation to the
                            // end of the relations list.
                            Operation = Operation.Add,
                            Path = "/relations/-",
                            Value = new
                            {
                                rel = "AttachedFile",
                                url = attachment.Url,
                                attributes = new
                                {
                                    name = attachmentName,
                                    comment = "Attached a file"
                                }
                            }
                        }
                    };

                    // Counted from the work item fetched before the update; 0 when it has no
                    // relations.
                    var oldRelationCount = workItem.Relations?.Where(p => p.Rel == "AttachedFile")?.Count() ?? 0;

                    Console.WriteLine("attach had no dups " + attachmentName);
                    // Counted from the work item that the update returns.
                    var newRelationCount = (_witClient.UpdateWorkItemAsync(patchDocument, (int)workItem.Id).Result.Relations?.Where(p => p.Rel == "AttachedFile")).Count();
                    Log.Information(string.Format("Updated Existing Work Item: '{0}'. Had {1} attachments, now has {2}", workItem.Id, oldRelationCount, newRelationCount));
                    AttachedItemCount += 1;

                }
                else
                {
                    Log.Information(attachmentName + " already attached");
                }

            }
            catch (Exception ex)
            {
                // Any failure in upload, fetch or update lands here. The file is skipped and its
                // id is not added to _cQdbidNotFound.
                Log.Information("Attachment for Work Item Id failed due to not WorkItem Found");
                Log.Error(string.Format("Attachment failied and threw {0}", ex));

            }
        }

        /// <summary>
        /// Returns the Id of the first result; the query has no ORDER BY, so with several matches
        /// the server's order decides.
        /// </summary>
        private int QueryByWiql(string cQdbid)
        {
            //define wiql to query by WorkItem Type and cQ/dbid

            WorkItemQueryResult result;
            WorkItemReference matchWorkItem = null;

            Wiql wiql = new Wiql()
            {
                Query = "SELECT [System.Id] FROM workitems " +
                        "WHERE [System.WorkItemType] = 'Business Request' AND [Custom.CQdbid] = '" + (cQdbid ?? string.Empty).Replace("'", "''") + "'"
            };

            try
            {
                // A failed request throws AggregateException, which neither this catch nor
                // MatchWorkItem's catches, so it ends the run.
                result = _witClient.QueryByWiqlAsync(wiql).Result;
                Log.Information(string.Format("The wiql query returned {0} results:", result.WorkItems.Count()));
                matchWorkItem = result.WorkItems.FirstOrDefault();
                if (matchWorkItem != null)
                {
                    Log.Information(string.Format("Matching WorkItem Id: {0}", matchWorkItem.Id));
                }

            }
            catch (NullReferenceException ex)
            {
                // After this catch matchWorkItem is still null, so the return below throws as
                // well.
                Log.Information("WorkItem not found for cQdbid: " + cQdbid);
                Log.Error(string.Format("Query By Wigl search for WorkItem threw :  {0}", ex));

            }

            return matchWorkItem.Id;
        }

    }
}
