/*
 * Brings the stored community step templates in line with a freshly fetched list of library
 * templates. UpdateCommunityTemplates first reads two things, each in its own unit of work: the
 * set of community template ids that installed action templates point to, and every stored
 * community template. It hands both, with the latest list, to CommunityTemplatesSynchroniser. The
 * resulting additions, upgrades, metadata updates and deletions are applied in that order, one
 * unit of work per change, so a failing change is logged and skipped without undoing the others.
 * Logos live in the attachment store and are rewritten only when their bytes change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates
{
    public class CommunityActionTemplateUpdater : ICommunityActionTemplateUpdater
    {
        /// <summary>
        /// Prefix joined to a template's Website when the library gives a relative link; see
        /// SetMetadata.
        /// </summary>
        const string LibraryUrl = "https://library.example";

        /// <summary>
        /// Holds logo images, keyed by each template's LogoAttachmentKey.
        /// </summary>
        readonly IAttachmentStore attachmentStore;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLogStackFactory taskLogStackFactory;

        public CommunityActionTemplateUpdater(IAttachmentStore attachmentStore, IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLogStackFactory taskLogStackFactory)
        {
            this.attachmentStore = attachmentStore;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLogStackFactory = taskLogStackFactory;
        }

        public async Task UpdateCommunityTemplates(CommunityActionTemplateElement[] latestTemplates, CancellationToken cancellationToken)
        {
            var taskLog = taskLogStackFactory.PeekTaskLog();
            taskLog.Info("Updating community step templates...");

            // Read before the plan is built so that deletions can spare templates still referenced
            // by installed action templates.
            var usedCommunityActionTemplateIds = await GetUsedCommunityActionTemplateIds(cancellationToken);
            var existingTemplates = await GetExistingTemplates(cancellationToken);

            var synchroniser = new CommunityTemplatesSynchroniser();
            var result = synchroniser.Synchronise(usedCommunityActionTemplateIds, existingTemplates, latestTemplates, taskLogStackFactory.PeekTaskLog());

            // Each list goes through ApplyChanges separately, and deletions run last, after
            // additions and updates.
            await ApplyChanges(result.Additions, AddCommunityTemplate, cancellationToken);
            await ApplyChanges(result.UpgradesToLatestVersion, UpgradeToLatestVersion, cancellationToken);
            await ApplyChanges(result.MetadataUpdates, UpdateMetadata, cancellationToken);
            await ApplyChanges(result.Deletions, DeleteCommunityTemplate, cancellationToken);

            // Metadata-only updates are left out of this count, so a run that only refreshed
            // authors or logos reports zero changes.
            var changesMade = result.Additions.Count + result.Deletions.Count + result.UpgradesToLatestVersion.Count;

            taskLog.Info($"Completed community step templates sync with {changesMade} changes");
        }

        private async Task<HashSet<string>> GetUsedCommunityActionTemplateIds(CancellationToken cancellationToken)
        {
            // Returns the trimmed ids. Values that aren't strings are skipped, and DISTINCT plus
            // the HashSet collapse repeats: two action templates linking to the same community
            // template add one entry.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, HashSet<string>>(async (queryExecutor, ct) =>
            {
                // The reader callback is synchronous; this await only gives the async lambda
                // something to await.
                await Task.CompletedTask;
                var results = new HashSet<string>();

                queryExecutor.DbContext.Database.ExecuteReader("SELECT DISTINCT [CommunityActionTemplateId] FROM [ActionTemplate] WHERE [CommunityActionTemplateId] IS NOT NULL", dr =>
                {
                    while (dr.Read())
                        if (dr[0] is string communityActionTemplateId)
                            results.Add(communityActionTemplateId.Trim());
                });

                return results;
            }, cancellationToken, "GetUsedCommunityActionTemplateIds");
        }

        /// <summary>
        /// Removes the stored template. It is reached only for templates the synchroniser found
        /// absent from the library and not in use.
        /// </summary>
        private async Task DeleteCommunityTemplate(CommunityActionTemplate template, IWriteQueryExecutor transaction, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            taskLogStackFactory.PeekTaskLog().Info($"'{template.Name}' template is no longer available in the community library and will be deleted.");
            transaction.Delete(template);
        }

        private async Task UpdateMetadata(CommunityTemplatesSynchroniser.Change change, IWriteQueryExecutor transaction, CancellationToken cancellationToken)
        {
            // Reloaded by id inside this transaction rather than reusing the snapshot read before
            // synchronising, so the update applies to the row as it is now stored.
            var existing = await transaction.LoadRequiredAsync<CommunityActionTemplate>(change.Current.Id, cancellationToken);
            SetMetadata(existing, change.New);
            transaction.Update(existing);
        }

        /// <summary>
        /// Used when the library version is higher. Unlike UpdateMetadata, it replaces the whole
        /// content, parameters, properties and packages included, through MapResourceToModel.
        /// </summary>
        private async Task UpgradeToLatestVersion(CommunityTemplatesSynchroniser.Change upgrade, IWriteQueryExecutor transaction, CancellationToken cancellationToken)
        {
            taskLogStackFactory.PeekTaskLog().Info($"{upgrade.Current.Name} community step template will be upgraded from v{upgrade.Current.Version} to v{upgrade.New.Version}.");

            var current = await transaction.LoadRequiredAsync<CommunityActionTemplate>(upgrade.Current.Id, cancellationToken);
            MapResourceToModel(upgrade.New, current);
            transaction.Update(current);
        }

        private async Task AddCommunityTemplate(CommunityActionTemplateElement templateResource, IOctopusQueryExecutor transaction, CancellationToken cancellationToken)
        {
            taskLogStackFactory.PeekTaskLog().Info("New community step template is available: " + templateResource.Name + ".");
            // A fresh id is allocated first because the model is constructed with its id.
            var idAllocationResult = await transaction.AllocateIdAsync<CommunityActionTemplate, string>(cancellationToken);
            var communityActionTemplate = new CommunityActionTemplate(idAllocationResult.ToCommunityActionTemplateId());

            MapResourceToModel(templateResource, communityActionTemplate);
            await transaction.InsertAsync(communityActionTemplate, cancellationToken);
        }

        /// <summary>
        /// Copies every field of the library element onto the model. ExternalId takes the library
        /// Id, which is the key the synchroniser matches on in the next run. Collections are
        /// cleared before refilling so that parameters, properties or packages dropped from the
        /// library don't survive an upgrade.
        /// </summary>
        void MapResourceToModel(CommunityActionTemplateElement templateResource, CommunityActionTemplate communityActionTemplate)
        {
            communityActionTemplate.Description = templateResource.Description;
            communityActionTemplate.Name = templateResource.Name;
            communityActionTemplate.Version = templateResource.Version;
            communityActionTemplate.ActionType = templateResource.ActionType;
            communityActionTemplate.ExternalId = templateResource.Id;

            communityActionTemplate.Parameters.Clear();
            // A parameter without DisplaySettings gets an empty case-insensitive dictionary
            // instead of null.
            communityActionTemplate.Parameters.AddRange(templateResource.Parameters.Select(p => new ActionTemplateParameter
            {
                DefaultValue = new PropertyValue(p.DefaultValue),
                HelpText = p.HelpText,
                Label = p.Label,
                Name = p.Name,
                DisplaySettings = p.DisplaySettings == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : p.DisplaySettings
            }));

            communityActionTemplate.Properties.Clear();
            foreach (var property in templateResource.Properties)
                communityActionTemplate.Properties.Add(property.Key, new PropertyValue(property.Value));

            communityActionTemplate.Packages.Clear();
            foreach (var packageReference in templateResource.Packages)
                communityActionTemplate.Packages.Add(packageReference);

            communityActionTemplate.StepPackageVersion = templateResource.StepPackageVersion;
            communityActionTemplate.Inputs = templateResource.Inputs;

            // Metadata goes last and may write a logo to the attachment store.
            SetMetadata(communityActionTemplate, templateResource);
        }

        /// <summary>
        /// Runs each change in its own unit of work, using a transaction from the provider. Any
        /// exception is caught and logged as a warning, and the loop moves on: with three additions
        /// where the second throws, the first and third are still stored.
        /// </summary>
        private async Task ApplyChanges<TChange>(List<TChange> changes, Func<TChange, IOctopusQueryExecutor, CancellationToken, Task> changeApplicator, CancellationToken cancellationToken)
        {
            foreach (var change in changes)
                try
                {
                    await unitOfWorkExecutor.Execute<IRelationalTransactionProvider>(async (transactionProvider, ct) =>
                    {
                        var transaction = await transactionProvider.GetAsync(ct);
                        await changeApplicator(change, transaction, ct);
                    }, cancellationToken, "ApplyChanges");
                }
                catch (Exception e)
                {
                    taskLogStackFactory.PeekTaskLog().Warn(e, "A change to community library couldn't be applied: " + e.Message);
                }
        }

        private async Task<IList<CommunityActionTemplate>> GetExistingTemplates(CancellationToken cancellationToken)
        {
            // Loads all stored community templates at once; the synchroniser then keys them by
            // ExternalId.
            return (await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<CommunityActionTemplate, string>, IReadOnlyList<CommunityActionTemplate>>(async (communityActionTemplateDocumentStore, ct) => await communityActionTemplateDocumentStore.Query().ToListAsync(ct), cancellationToken, "GetExistingTemplates")).ToList();
        }

        /// <summary>
        /// Shared by metadata updates, upgrades and additions. A relative Website such as
        /// "/step-templates/abc" becomes LibraryUrl followed by that path, while an absolute http
        /// link is kept. A null Logo leaves any existing logo as it is.
        /// </summary>
        void SetMetadata(CommunityActionTemplate communityActionTemplate, CommunityActionTemplateElement latestTemplate)
        {
            communityActionTemplate.Author = latestTemplate.Author;
            communityActionTemplate.Website = IsAbsoluteUrl(latestTemplate.Website) ? latestTemplate.Website : LibraryUrl + latestTemplate.Website;
            communityActionTemplate.HistoryUrl = latestTemplate.HistoryUrl;
            communityActionTemplate.Category = latestTemplate.Category;

            if (latestTemplate.Logo != null)
            {
                StoreLogo(communityActionTemplate, latestTemplate);
            }
        }

        private void StoreLogo(CommunityActionTemplate communityActionTemplate, CommunityActionTemplateElement latestCommunityTemplate)
        {
            // The library sends the logo as base64. Invalid text throws here, and ApplyChanges
            // logs it as a failed change.
            var newLogoBytes = Convert.FromBase64String(latestCommunityTemplate.Logo);

            if (!LogoNeedsToBeUpdated(communityActionTemplate, newLogoBytes))
                return;

            // The key is set on the model before Put, so the model and the stored bytes share one
            // key; the MIME type is always image/png.
            var logoAttachmentKey = new LogoAttachmentKey(AttachmentKeyGenerator.For(communityActionTemplate, true));
            communityActionTemplate.ChangeLogo(logoAttachmentKey, new LogoAttachmentMimeType("image/png"));

            attachmentStore.Put(communityActionTemplate.LogoAttachmentKey.Value, new MemoryStream(newLogoBytes));
        }

        /// <summary>
        /// True when the template has no logo key, when the store returns no stream for that key,
        /// or when the stored bytes differ from the new ones. Equal bytes skip the write.
        /// </summary>
        bool LogoNeedsToBeUpdated(CommunityActionTemplate communityActionTemplate, byte[] newLogoBytes)
        {
            if (communityActionTemplate.LogoAttachmentKey is null)
            {
                return true;
            }

            using (var currentLogoStream = attachmentStore.Get(communityActionTemplate.LogoAttachmentKey.Value))
            {
                if (currentLogoStream is null)
                {
                    return true;
                }
                var currentLogoBytes = new byte[currentLogoStream.Length];
                // The whole stored logo is read into memory and compared byte for byte.
                currentLogoStream.ReadExactly(currentLogoBytes, 0, (int)currentLogoStream.Length);
                return !newLogoBytes.SequenceEqual(currentLogoBytes);
            }
        }

        /// <summary>
        /// File URIs count as not absolute, so they are prefixed like relative paths.
        /// </summary>
        static bool IsAbsoluteUrl(string url)
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            return uri.IsAbsoluteUri && !uri.IsFile;
        }
    }
}
