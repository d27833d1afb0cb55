/*
 * Runs the community step template sync as a server task. The sync stops when the feature is
 * disabled, downloads the latest templates, and passes them to the updater if any arrived. In
 * either case it then tries to link each space's unlinked action templates to matching community
 * templates. For every matched template, linking first stores the template's current state, then
 * calls LinkTo and saves the change within that space's unit of work.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates
{
    /// <summary>
    /// An argument type with no members, so the sync task takes no inputs.
    /// </summary>
    public class SynchronizeCommunityActionTemplatesTaskArguments
    {
    }

    /// <summary>
    /// Associates the task name with this controller and its argument type.
    /// </summary>
    [TaskController("SyncCommunityActionTemplates", typeof(SynchronizeCommunityActionTemplatesTaskArguments))]
    public class SynchronizeCommunityActionTemplatesTaskController : ITaskController
    {
        readonly ICommunityActionTemplateUpdater communityActionTemplateUpdater;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILogger logger;
        readonly ITaskLog taskLog;
        readonly IGetDownloadedCommunityActionTemplatesQuery getDownloadedCommunityActionTemplatesQuery;
        readonly IGetLatestCommunityTemplatesQuery getLatestCommunityTemplatesQuery;
        readonly IAttachmentStore attachmentStore;

        public SynchronizeCommunityActionTemplatesTaskController(ICommunityActionTemplateUpdater communityActionTemplateUpdater,
            IUnitOfWorkExecutor unitOfWorkExecutor, ILogger logger, ITaskLog taskLog,
            IGetDownloadedCommunityActionTemplatesQuery getDownloadedCommunityActionTemplatesQuery,
            IGetLatestCommunityTemplatesQuery getLatestCommunityTemplatesQuery,
            IAttachmentStore attachmentStore)
        {
            this.communityActionTemplateUpdater = communityActionTemplateUpdater;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
            this.taskLog = taskLog;
            this.getDownloadedCommunityActionTemplatesQuery = getDownloadedCommunityActionTemplatesQuery;
            this.getLatestCommunityTemplatesQuery = getLatestCommunityTemplatesQuery;
            this.attachmentStore = attachmentStore;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            logger.Information("Running community library step templates sync...");
            taskLog.Info("Running community library step templates sync...");

            // When the feature is disabled, the method returns before any network call or linking
            // takes place.
            if (!await IsSynchronisationEnabled(cancellationToken))
            {
                return;
            }
            
            // A download failure propagates from here as ActivityFailedException, so the update
            // and linking steps never run.
            var communityTemplates = getLatestCommunityTemplatesQuery.GetLatestCommunityTemplates();
            // The list is empty both after a 304 and when no template passes the version filter.
            // Linking still runs and works against the community templates already stored.
            if (!communityTemplates.Any())
            {
                taskLog.Info("There are no updates to community templates.");
                await TryLinkExistingActionTemplates(cancellationToken);
                return;
            }

            // The update happens before linking, so the matcher sees the stored set including
            // anything this run just added or changed.
            await communityActionTemplateUpdater.UpdateCommunityTemplates(communityTemplates, cancellationToken);

            await TryLinkExistingActionTemplates(cancellationToken);
        }

        /// <summary>
        /// A missing features document counts as enabled. Only an existing document with the
        /// community flag turned off stops the sync.
        /// </summary>
        async Task<bool> IsSynchronisationEnabled(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IDocumentStore<FeaturesConfiguration, string>, bool>(async (featuresConfigurationDocumentStore, ct) =>
            {
                var featureConfiguration = await featuresConfigurationDocumentStore.GetOrNullAsync(FeaturesConfiguration.SingletonId, ct);
                if (featureConfiguration is not null && !featureConfiguration.IsCommunityActionTemplatesEnabled)
                {
                    taskLog.Info("Octopus community step templates feature is disabled.");
                    return false;
                }

                return true;
            }, cancellationToken: cancellationToken, name: nameof(IsSynchronisationEnabled));
        }

        async Task TryLinkExistingActionTemplates(CancellationToken cancellationToken)
        {
            taskLog.Info($"Trying to link existing action templates to community step templates...");

            // The spaces and the stored community templates are loaded once, and a single matcher
            // built from them is reused for every space.
            var (spaces, communityActionTemplates) = await getDownloadedCommunityActionTemplatesQuery.Execute(cancellationToken);
            var actionTemplateMatcher = new ActionTemplateMatcher(communityActionTemplates.ToArray());
            foreach (var space in spaces)
            {
                // Each space is processed in its own unit-of-work call. A SpaceNotFoundException
                // skips only that space, while any other exception leaves this loop.
                await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDocumentStore<ActionTemplate, string>>(async (queryExecutor, actionTemplateDocumentStore, ct) =>
                {
                    try
                    {
                        // Scoping the store to one space keeps the query and the updates below to
                        // that space's templates.
                        var spaceScopedActionTemplateDocumentStore = actionTemplateDocumentStore.ForSpaceContext(
                            SpacePartitionsDefinition.SpecificSpace(space.Id.ToSpaceId()));
                        
                        // Only templates without a CommunityActionTemplateId are considered, so
                        // templates that are already linked are never matched again on later runs.
                        var notLinkedTemplates = await spaceScopedActionTemplateDocumentStore.Query()
                            .Where(t => t.CommunityActionTemplateId == null)
                            .ToListAsync(ct);
                        
                        foreach (var notLinkedTemplate in notLinkedTemplates)
                        {
                            // When Match returns null, the template is left unchanged.
                            var match = actionTemplateMatcher.Match(notLinkedTemplate);
                            if (match != null)
                            {
                                taskLog.Info($"'{notLinkedTemplate.Name}' action template will be linked to '{match.Name}' community template because they are identical.");
                                // The template's current state is stored before LinkTo changes it,
                                // so the stored copy reflects the template as it was before
                                // linking.
                                await StoreCurrentActionTemplate.Run(notLinkedTemplate, queryExecutor.ForSpace(space.Id.ToSpaceId()), attachmentStore, cancellationToken);
                                notLinkedTemplate.LinkTo(match);
                                // Saves the link so that later runs leave this template out of the
                                // unlinked query.
                                await spaceScopedActionTemplateDocumentStore.Update(notLinkedTemplate, ct);
                            }
                        }
                    }
                    catch (SpaceNotFoundException)
                    {
                        // The space may have been deleted while the sync task was running.
                        taskLog.Warn("Space " + space.Id + " not found, skipping.");
                    }
                }, cancellationToken: cancellationToken, name: nameof(TryLinkExistingActionTemplates));
            }

            // Logged once the loop has finished without an unhandled exception; spaces that were
            // not found were only skipped with a warning.
            taskLog.Info($"Completed linkage of existing action templates to community step templates.");
        }
    }
}
