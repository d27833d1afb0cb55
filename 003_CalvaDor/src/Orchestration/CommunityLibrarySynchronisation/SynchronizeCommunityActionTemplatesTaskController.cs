/*
 * Runs the community step template sync task. It first checks the feature flag, then downloads the
 * library's template list and keeps only the templates whose version bounds admit the running
 * server. CommunityTemplatesSynchroniser compares that list with the stored action and community
 * templates. The resulting additions, upgrades, metadata updates and deletions are each written in
 * their own transaction. Finally, action templates with no community link are linked to identical
 * community templates. A static ETag shared by all instances makes repeat downloads conditional,
 * and a 304 reply yields an empty list that skips the update step but still runs linking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.CommunityLibrarySynchronisation.Json;
using CalvaDor.Properties;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Nevermore;

namespace CalvaDor.Orchestration.CommunityLibrarySynchronisation
{
    /// <summary>
    /// Binds this controller to the SyncCommunityActionTemplates task name and its arguments type.
    /// </summary>
    [TaskController("SyncCommunityActionTemplates", typeof(SynchronizeCommunityActionTemplatesTaskArguments))]
    public class SynchronizeCommunityActionTemplatesTaskController : ITaskController
    {
        /// <summary>
        /// Base address for the download and the prefix put in front of relative Website values in
        /// SetMetadata.
        /// </summary>
        const string LibraryUrl = "https://library.vendor.example";
        const string ActivityErrorMessage = "The community library step templates synchronization failed.";
        const string NetworkErrorMessage = "The Calvador failed to connect to our community library. http://go.vendor.example/CommunityContributedStepTemplatesTroubleshooting";
        const string TransactionName = "SynchronizeCommunityActionTemplatesTaskController";
        
        readonly IRelationalStore store;
        readonly IAttachmentStore attachmentStore;
        readonly ILog log = Octopus.Shared.Diagnostics.Log.Octopus();
        readonly ILog systemLog = Octopus.Shared.Diagnostics.Log.System();
        
        /// <summary>
        /// Static, so the ETag from the last successful download is shared by every instance in the
        /// process and sent as If-None-Match on the next request.
        /// </summary>
        static EntityTagHeaderValue latestEtag;

        public SynchronizeCommunityActionTemplatesTaskController(IRelationalStore store, IAttachmentStore attachmentStore)
        {
            this.store = store;
            this.attachmentStore = attachmentStore;
        }

        /// <summary>
        /// Order matters: the feature check comes first, and a download failure throws
        /// ActivityFailedException, so neither updating nor linking runs. Linking runs whether or
        /// not there were updates, so templates saved since the last run can still be linked.
        /// </summary>
        public void Execute()
        {
            LogInfoToSystemAndTaskLog("Running community library step templates sync...");

            if (!IsSynchronisationEnabled()) return;

            var latestTemplates = GetLatestCommunityTemplates();

            // An empty list comes from a 304 reply, an empty library, or every template failing
            // the version check. In all three cases the synchroniser is skipped, so no stored
            // template is deleted.
            if (!latestTemplates.Any())
            {
                log.Info("There are no updates to community templates.");
                
                TryLinkExistingActionTemplates();

                return;
            }

            UpdateCommunityTemplates(latestTemplates);

            TryLinkExistingActionTemplates();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        /// <summary>
        /// Each read uses its own uncommitted transaction, and the returned list is a snapshot
        /// taken before any change below is applied.
        /// </summary>
        List<ActionTemplate> GetActionTemplates()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, TransactionName))
            {
                return transaction.Query<ActionTemplate>().ToList();
            }
        }

        void UpdateCommunityTemplates(CommunityActionTemplateElement[] latestTemplates)
        {
            log.Info("Updating community step templates...");

            var actionTemplates = GetActionTemplates();
            var existingTemplates = GetExistingTemplates();

            var differences = new CommunityTemplatesSynchroniser().Synchronise(actionTemplates, existingTemplates, latestTemplates);
            
            // Changes are applied in this order, each in its own transaction. A change that fails
            // is logged and skipped, so one bad template does not stop the others.
            ApplyChanges(differences.Additions, AddCommunityTemplate);
            ApplyChanges(differences.UpgradesToLatestVersion, UpgradeToLatestVersion);
            ApplyChanges(differences.MetadataUpdates, UpdateMetadata);
            ApplyChanges(differences.Deletions, DeleteCommunityTemplate);

            // Metadata updates are not counted. Example: 2 additions, 1 upgrade, 3 metadata
            // updates and 0 deletions are logged as 3 changes.
            var changesCount = differences.Additions.Count + differences.Deletions.Count + differences.UpgradesToLatestVersion.Count;
            
            log.Info($"Completed community step templates sync with {changesCount} changes");
        }

        void DeleteCommunityTemplate(CommunityActionTemplate template, IRelationalTransaction transaction)
        {
            log.Info($"'{template.Name}' template is no longer available in the community library and will be deleted.");
            transaction.Delete(template);
        }

        /// <summary>
        /// Only Author, Website, HistoryUrl, Category and the logo are refreshed; version,
        /// parameters and properties stay as stored.
        /// </summary>
        void UpdateMetadata(CommunityTemplatesSynchroniser.Change change, IRelationalTransaction transaction)
        {
            SetMetadata(change.Current, change.New);
            transaction.Update(change.Current);
        }

        void UpgradeToLatestVersion(CommunityTemplatesSynchroniser.Change upgrade, IRelationalTransaction transaction)
        {
            log.Info($"{upgrade.Current.Name} community step template will be upgraded from v{upgrade.Current.Version} to v{upgrade.New.Version}.");

            // The new library data overwrites the stored entity in place, so its Id and any links
            // to it are kept.
            MapResourceToModel(upgrade.New, upgrade.Current);

            transaction.Update(upgrade.Current);
        }

        void AddCommunityTemplate(CommunityActionTemplateElement templateResource, IRelationalTransaction transaction)
        {
            log.Info($"New community step template is available: {templateResource.Name}.");

            // The Id is allocated inside the same transaction before the mapping runs, so the
            // entity is complete when it is inserted.
            var communityActionTemplate = new CommunityActionTemplate
            {
                Id = transaction.AllocateId(typeof(CommunityActionTemplate))
            };

            MapResourceToModel(templateResource, communityActionTemplate);

            transaction.Insert(communityActionTemplate);
        }

        /// <summary>
        /// Copies every field from the library element onto the stored entity, with ExternalId
        /// holding the library's Id. Parameters and Properties are cleared and refilled, so entries
        /// dropped from the library do not linger. A null Parameters or Properties in the JSON
        /// throws here, and ApplyChanges logs and skips that change.
        /// </summary>
        void MapResourceToModel(CommunityActionTemplateElement templateResource, CommunityActionTemplate communityActionTemplate)
        {
            communityActionTemplate.Description = templateResource.Description;
            communityActionTemplate.Name = templateResource.Name;
            communityActionTemplate.Version = templateResource.Version;
            communityActionTemplate.ActionType = templateResource.ActionType;
            communityActionTemplate.ExternalId = templateResource.Id;
            
            communityActionTemplate.Parameters.Clear();
            communityActionTemplate.Parameters.AddRange(templateResource.Parameters
                .Select(p =>
                {
                    return new ActionTemplateParameter
                    {
                        DefaultValue = new PropertyValue(p.DefaultValue), 
                        HelpText = p.HelpText, 
                        Label = p.Label, 
                        Name = p.Name, 
                        DisplaySettings = p.DisplaySettings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    };
                }));

            communityActionTemplate.Properties.Clear();

            foreach (var property in templateResource.Properties)
            {
                communityActionTemplate.Properties.Add(property.Key, new PropertyValue(property.Value));
            }

            SetMetadata(communityActionTemplate, templateResource);
        }

        /// <summary>
        /// The transaction is committed only after the applicator returns. If it throws, nothing is
        /// committed, a warning is logged and the loop moves on to the next change.
        /// </summary>
        void ApplyChanges<TChange>(List<TChange> changes, Action<TChange, IRelationalTransaction> changeApplicator)
        {
            foreach (var upgrade in changes)
            {
                try
                {
                    using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, TransactionName))
                    {
                        changeApplicator(upgrade, transaction);

                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "A change to community library couldn't be applied.");
                }
            }
        }

        IList<CommunityActionTemplate> GetExistingTemplates()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, TransactionName))
            {
                return transaction.Query<CommunityActionTemplate>().ToList();
            }
        }

        /// <summary>
        /// A missing configuration record counts as enabled; sync is disabled only when the flag is
        /// explicitly false.
        /// </summary>
        bool IsSynchronisationEnabled()
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, null))
            {
                var featuresConfiguration = transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);

                if (featuresConfiguration != null && featuresConfiguration.IsCommunityActionTemplatesEnabled == false)
                {
                    log.Info("Octopus community step templates feature is disabled.");
                    return false;
                }
            }

            return true;
        }

        void LogInfoToSystemAndTaskLog(string message)
        {
            systemLog.Info(message);
            log.Info(message);
        }

        void TryLinkExistingActionTemplates()
        {
            log.Info("Trying to link existing action templates to community step templates...");
            
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, TransactionName))
            {
                // The raw SQL filter selects action templates that are not yet linked to any
                // community template.
                var unsyncedActionTemplates = transaction.Query<ActionTemplate>()
                    .Where("[CommunityActionTemplateId] IS NULL")
                    .ToList();

                // This transaction starts after the change transactions have committed, so the
                // matcher also sees templates added or upgraded in this run.
                var matcher = new ActionTemplateMatcher(transaction.Query<CommunityActionTemplate>().Stream().ToArray());

                foreach (var originalActionTemplate in unsyncedActionTemplates)
                {
                    var matchingActionTemplate = matcher.Match(originalActionTemplate);

                    if (matchingActionTemplate != null)
                    {
                        log.Info($"'{originalActionTemplate.Name}' action template will be linked to '{matchingActionTemplate.Name}' community template because they are identical.");

                        // Updates are collected and committed once after the loop, not one by one.
                        originalActionTemplate.LinkTo(matchingActionTemplate);
                        transaction.Update(originalActionTemplate);
                    }
                }

                transaction.Commit();
            }

            log.Info("Completed linkage of existing action templates to community step templates.");
        }

        void SetMetadata(CommunityActionTemplate communityActionTemplate, CommunityActionTemplateElement latestTemplate)
        {
            communityActionTemplate.Author = latestTemplate.Author;
            // An absolute, non-file URL is kept as it is; anything else is appended to LibraryUrl,
            // so a relative "/x" becomes LibraryUrl followed by "/x". A null Website throws in the
            // Uri constructor.
            communityActionTemplate.Website = IsAbsoluteUrl(latestTemplate.Website)
                ? latestTemplate.Website
                : $"{LibraryUrl}{latestTemplate.Website}";
            communityActionTemplate.HistoryUrl = latestTemplate.HistoryUrl;
            communityActionTemplate.Category = latestTemplate.Category;

            // A null Logo leaves any stored logo and its attachment key untouched.
            if (latestTemplate.Logo != null)
            {
                StoreLogo(communityActionTemplate, latestTemplate);
            }
        }

        void StoreLogo(CommunityActionTemplate communityActionTemplate, CommunityActionTemplateElement latestCommunityTemplate)
        {
            // An invalid Base64 string throws FormatException, which ApplyChanges catches for that
            // change.
            byte[] newLogoBytes = Convert.FromBase64String(latestCommunityTemplate.Logo);

            // The new bytes are compared with the stored attachment, so an unchanged logo is not
            // written again.
            if (!LogoNeedsToBeUpdated(communityActionTemplate, newLogoBytes))
                return;
            
            // The MIME type is always set to image/png, whatever the bytes hold.
            communityActionTemplate.LogoAttachmentKey = AttachmentKeyGenerator.For(communityActionTemplate);
            communityActionTemplate.LogoAttachmentMimeType = "image/png";
            attachmentStore.Put(communityActionTemplate.LogoAttachmentKey, new MemoryStream(newLogoBytes));
        }

        bool LogoNeedsToBeUpdated(CommunityActionTemplate communityActionTemplate, byte[] newLogoBytes)
        {
            // Needs an update when there is no key, when the attachment store returns no stream,
            // or when the stored bytes differ from the new ones.
            if (communityActionTemplate.LogoAttachmentKey == null)
            {
                return true;
            }

            using (var logoStream = attachmentStore.Get(communityActionTemplate.LogoAttachmentKey))
            {
                if (logoStream == null) return true;

                var currentLogoInCommunityTemplateRepository = new byte[logoStream.Length];
                logoStream.Read(currentLogoInCommunityTemplateRepository, 0, (int) logoStream.Length);

                return !newLogoBytes.SequenceEqual(currentLogoInCommunityTemplateRepository);
            }
        }

        /// <summary>
        /// File URIs are excluded because a rooted path such as "/x" can parse as an absolute file
        /// URI, for example on Unix under .NET Core, and such a path must still get the LibraryUrl
        /// prefix.
        /// </summary>
        static bool IsAbsoluteUrl(string url) => new Uri(url, UriKind.RelativeOrAbsolute) is { IsAbsoluteUri: true, IsFile: false };

        CommunityActionTemplateElement[] GetLatestCommunityTemplates()
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };

                using (var client = new HttpClient(handler))
                {
                    // Five minutes allows a slow transfer of the whole list; a timeout surfaces as
                    // an exception that the catch below turns into an activity failure.
                    client.Timeout = TimeSpan.FromMinutes(5);

                    var stopwatch = Stopwatch.StartNew();
                    var url = $"{LibraryUrl}/api/step-templates";
                    log.Verbose($"Downloading latest community templates from {url}...");

                    var request = new HttpRequestMessage(HttpMethod.Get, url);

                    // With an ETag from an earlier run, the server can reply 304 instead of
                    // sending the whole list again.
                    if (latestEtag != null)
                    {
                        log.Verbose($"Using an exising Etag: {latestEtag.Tag}");
                        request.Headers.IfNoneMatch.Add(latestEtag);
                    }

                    // Blocks on the async calls; any network error is caught below.
                    var result = client.SendAsync(request).Result;

                    CommunityActionTemplateElement[] communityActionTemplates;

                    // A 304 reply becomes an empty array, which Execute treats as having no
                    // updates.
                    if (result.StatusCode == HttpStatusCode.NotModified)
                    {
                        communityActionTemplates = Enumerable.Empty<CommunityActionTemplateElement>().ToArray();
                    }
                    else
                    {
                        // A non-success status throws here, before the body is parsed and before
                        // the ETag is replaced.
                        result.EnsureSuccessStatusCode();
                        communityActionTemplates = JsonConvert.DeserializeObject<CommunityActionTemplateElement[]>(result.Content.ReadAsStringAsync().Result);
                        // The ETag is kept only after the body has been read, so a failed download
                        // never replaces a good one.
                        if (communityActionTemplates != null)
                            latestEtag = result.Headers.ETag;
                    }

                    stopwatch.Stop();

                    log.Info($"Checking for library updates took: {stopwatch.Elapsed}");
                    // A JSON body of null leaves the array null, so this line throws and the catch
                    // below reports it as a failure.
                    log.Info($"{communityActionTemplates.Length} community templates have been downloaded.");

                    // Templates whose version bounds exclude this server are dropped before
                    // synchronising and only logged at verbose level.
                    return communityActionTemplates
                        .Where(t =>
                        {
                            var canRunOn = t.CanRunOn(CalvaDor.Version);

                            if (!canRunOn)
                            {
                                log.Verbose($"'{t.Name}' can not be run on this version of the server.");
                            }

                            return canRunOn;
                        })
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure while downloading, parsing or filtering is logged as fatal and
                // rethrown as ActivityFailedException, which stops Execute before any stored data
                // changes.
                log.Fatal(ex, NetworkErrorMessage);
                throw new ActivityFailedException(ActivityErrorMessage, ex);
            }
        }
    }
}
