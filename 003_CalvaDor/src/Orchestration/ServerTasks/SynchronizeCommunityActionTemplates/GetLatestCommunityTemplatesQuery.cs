/*
 * Downloads the community step template list with an HTTP GET and returns only the templates whose
 * server version bounds include the running server. An ETag held in a static field is shared by
 * every instance, sent as If-None-Match, and answered by a 304 that yields an empty array. Only a
 * response that deserializes to a non-null array replaces that ETag. Any failure on the way is
 * logged as fatal with a troubleshooting link and rethrown as ActivityFailedException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Octopus.Core.Http;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Properties;
using Octopus.Core.Serialization;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared.Links;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates
{
    public class GetLatestCommunityTemplatesQuery : IGetLatestCommunityTemplatesQuery
    {
        readonly ITaskLogStackFactory taskLogStackFactory;
        readonly HttpClient client;
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetBasicWebResponseSerializerSettings();
        const string LibraryUrl = "https://library.example";

        const string ActivityErrorMessage = "The community library step templates synchronization failed.";
        readonly string networkErrorMessage = "The Calvador failed to connect to our community library. " +
                           OctoLink.Create("CommunityContributedStepTemplatesTroubleshooting");

        /// <summary>
        /// Lives for the whole process and is shared by all instances. It stays null until a first
        /// successful download, so that first call always requests the full list.
        /// </summary>
        static EntityTagHeaderValue latestEtag = null;

        public GetLatestCommunityTemplatesQuery(IOctopusHttpClientFactory httpClientFactory,
            ITaskLogStackFactory taskLogStackFactory)
        {
            this.taskLogStackFactory = taskLogStackFactory;
            client = httpClientFactory.CreateClient();
        }

        [ItemCanBeNull]
        public CommunityActionTemplateElement[] GetLatestCommunityTemplates()
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();
            try
            {
                // The five-minute limit is set on the client before every call and covers sending
                // the request and reading the response.
                client.Timeout = TimeSpan.FromMinutes(5);
                var stopwatch = Stopwatch.StartNew();
                var communityTemplatesUrl = $"{LibraryUrl}/api/step-templates";
                taskLog.Verbose($"Downloading latest community templates from {communityTemplatesUrl}...");
                CommunityActionTemplateElement[] communityTemplates;
                HttpResponseMessage? response = null;
                try
                {
                    using (var request =
                        new HttpRequestMessage(HttpMethod.Get, communityTemplatesUrl))
                    {
                        if (latestEtag != null)
                        {
                            taskLog.Verbose("Using an exising Etag: " + latestEtag.Tag);
                            request.Headers.IfNoneMatch.Add(latestEtag);
                        }

                        response = client.SendAsync(request).GetAwaiter().GetResult();
                    }

                    // A 304 means the list has not changed since the stored ETag was issued. The
                    // empty array it returns tells the caller there is nothing new to apply.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        communityTemplates = [];
                    }
                    else
                    {
                        // Any other non-success status throws here and ends up in the outer catch,
                        // and the stored ETag is left unchanged.
                        response.EnsureSuccessStatusCode();
                        var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        communityTemplates = JsonConvert.DeserializeObject<CommunityActionTemplateElement[]>(responseText, jsonSettings);
                        // The ETag is only replaced once the body has parsed to an array, so a
                        // failed download never stops the next call from fetching the full list.
                        if (communityTemplates != null)
                            latestEtag = response.Headers.ETag;
                    }
                }
                finally
                {
                    // Runs even when reading or parsing the body throws, so the response is
                    // released on every path.
                    response?.Dispose();
                }
                
                stopwatch.Stop();
                taskLog.Info($"Checking for library updates took: {stopwatch.Elapsed}");
                taskLog.Info($"{communityTemplates.Length} community templates have been downloaded.");
                
                // Example: a template with MinimumServerVersion 2023.1 running on a 2022.4 server
                // fails CanRunOn. It is logged at verbose level and left out of the result.
                return communityTemplates
                    .Where(t =>
                    {
                        var canRun = t.CanRunOn(OctopusApplication.Version);
                        if (!canRun)
                            taskLog.Verbose($"'{t.Name}' can not be run on this version of the server.");
                        return canRun;
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                // Every exception in the method, including a timeout, a bad status or a parse
                // error, reaches this handler and becomes the same activity failure, so the
                // calling task fails.
                taskLog.Fatal(ex, networkErrorMessage);
                throw new ActivityFailedException(ActivityErrorMessage, ex);
            }
        }
    }
}
