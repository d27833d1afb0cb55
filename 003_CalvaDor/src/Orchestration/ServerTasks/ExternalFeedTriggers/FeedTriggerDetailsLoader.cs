/*
 * Builds, for a batch of external feed project triggers, the FeedTrigger objects that carry each
 * trigger's package references, evaluated against its project's variables. The public entry method
 * casts each trigger's action and filter and loads the referenced channels, projects and
 * deployment processes in bulk. It expands process template steps and drops triggers whose project
 * has no process, after logging an error against them. Each remaining trigger is then resolved in
 * turn: the filter's packages are matched to enabled actions that apply to the channel, unmatched
 * ones are logged, matched references are evaluated, and channel version rules become per-package
 * search options.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Data;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    internal class FeedTriggerDetailsLoader
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelRepo;
        readonly IPackageReferenceEvaluator packageReferenceEvaluator;
        readonly IVariableLoader variableLoader;
        /// <summary>
        /// Not used directly here; it is handed to each action's channel check so channel rules can
        /// test tags.
        /// </summary>
        private readonly BaseTagTesterFactory tagTesterFactory;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public FeedTriggerDetailsLoader(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Channel, string> channelRepo,
            IPackageReferenceEvaluator packageReferenceEvaluator,
            IVariableLoader variableLoader,
            BaseTagTesterFactory tagTesterFactory,
            IProcessTemplateStepExpander processTemplateStepExpander
            )
        {
            this.projectStore = projectStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.channelRepo = channelRepo;
            this.packageReferenceEvaluator = packageReferenceEvaluator;
            this.variableLoader = variableLoader;
            this.tagTesterFactory = tagTesterFactory;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        /// <summary>
        /// Returns one FeedTrigger per input trigger whose project has a deployment process, in
        /// input order; the others only get an error in their own trigger log. Each trigger's
        /// action must be a CreateReleaseAction and its filter a FeedFilter.
        /// </summary>
        public async Task<FeedTrigger[]> GetFeedTriggersWithEvaluatedPackageReferences(IReadOnlyCollection<ProjectTrigger> projectTriggers,
            ITriggerLogs triggerLogs,
            CancellationToken ct)
        {
            // The casts throw InvalidCastException for any trigger whose action or filter is of
            // another type, failing the whole batch.
            var feedTriggers = projectTriggers.Select(projectTrigger => new FeedProjectTrigger(projectTrigger.ProjectTriggerId, projectTrigger,
                    (CreateReleaseAction)projectTrigger.Action, (FeedFilter)projectTrigger.Filter))
                .ToImmutableList();

            // Distinct ids mean triggers sharing a channel cause a single fetch for it; the same
            // holds for projects below.
            var channelIds = feedTriggers.Select(ft => ft.Action.ChannelId.Value)
                .Distinct()
                .ToArray();

            var allChannels = await channelRepo.TryGetManyAsync(channelIds, ct);

            // The per-trigger lookup further down needs every trigger's channel to be among the
            // returned channels.
            var channels = allChannels.ToDictionary((Channel c) => c.Id.ToChannelId());

            var projects = await projectStore.TryGetManyAsync(feedTriggers.Select(ft => ft.ProjectTrigger.ProjectId.Value)
                .Distinct()
                .ToArray(), ct);

            var projectsById = projects.ToDictionary(p => p.Id.ToProjectId());

            // Each project's process is loaded by the id derived from the project, then its
            // process template steps are expanded.
            var storedDeploymentProcesses = await deploymentProcessStore.TryGetManyAsync(
                projectsById.Keys.Select(DeploymentProcessDatabaseId.DeriveFromProjectId).ToArray(),
                ct);
            // Expansion is awaited one process at a time, in the order the store returned them.
            var deploymentProcesses = new List<DeploymentProcess>();
            foreach (var storedDeploymentProcess in storedDeploymentProcesses)
                deploymentProcesses.Add(await processTemplateStepExpander.Expand(storedDeploymentProcess, ct));

            var expandedDeploymentProcesses = new Dictionary<ProjectId, DeploymentProcess>();
            foreach (var deploymentProcess in deploymentProcesses)
            {
                // Assigning through the indexer means a second process for the same project
                // replaces the first instead of throwing.
                expandedDeploymentProcesses[deploymentProcess.ProjectId] = deploymentProcess;
            }

            // Process ids are derived only from projects that were loaded, so a trigger whose
            // project is missing also lands here.
            var feedTriggersWithMissingDeploymentProcess = feedTriggers.Where(fpt => !expandedDeploymentProcesses.ContainsKey(fpt.ProjectTrigger.ProjectId))
                .ToArray();

            foreach (var trigger in feedTriggersWithMissingDeploymentProcess)
            {
                triggerLogs.GetLogForTrigger(trigger)
                    .Error("Unable to retrieve the deployment process related to this trigger. Please see the logs for this trigger's project for details.");
            }

            // Filtering must happen after the logging above, so the loop below can index the
            // project and process dictionaries without a missing key.
            feedTriggers = feedTriggers.Where(fpt => expandedDeploymentProcesses.ContainsKey(fpt.ProjectTrigger.ProjectId))
                .ToImmutableList();

            var result = new List<FeedTrigger>();

            foreach (var trigger in feedTriggers)
            {
                // Safe lookup: a trigger only survives the filter if its project loaded, because
                // its process id was derived from that project.
                var project = projectsById[trigger.ProjectTrigger.ProjectId];
                var feedTrigger = await GetEvaluatedPackageReferencesForFeedTrigger(trigger,
                    expandedDeploymentProcesses[trigger.ProjectTrigger.ProjectId],
                    channels[trigger.Action.ChannelId],
                    project,
                    triggerLogs.GetLogForTrigger(trigger),
                    tagTesterFactory,
                    ct);
                result.Add(feedTrigger);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Resolves one trigger: loads variables for the project and channel, keeps enabled actions
        /// that apply to the channel, pairs each filter package with its matching action's package
        /// reference, evaluates the references, and attaches the channel's version search options.
        /// </summary>
        async Task<FeedTrigger> GetEvaluatedPackageReferencesForFeedTrigger(FeedProjectTrigger feedProjectTrigger,
            DeploymentProcess deploymentProcess,
            Channel channel,
            Project project,
            ILog log,
            BaseTagTesterFactory tagTesterFactory,
            CancellationToken cancellationToken)
        {
            var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
            // These variables are used both for the channel applicability test and, indirectly, by
            // the package reference evaluator.
            var variables = await variableLoader.Load(projectReference, channel, deploymentProcess, null, null, cancellationToken);

            var enabledActions = deploymentProcess.GetAllResolvedEnabledActions().Where(a => a.AppliesToChannel(channel, new ReadOnlyVariableCollection(variables), tagTesterFactory))
                .ToArray();

            // Lazy query; it is only enumerated inside the projection below, after the
            // missing-action warnings are written.
            var selectedDeploymentActionSlugPackages =
                feedProjectTrigger.Filter.Packages.Where(pr => enabledActions.Any(a => a.IsMatch(pr)));

            LogMissingOrDisabledActions(feedProjectTrigger, deploymentProcess, log, enabledActions);

            var packageReferences = selectedDeploymentActionSlugPackages
                .Select(deploymentActionSlugPackage =>
                {
                    // First cannot throw here, since only packages with a matching enabled action
                    // were selected; when several actions match, the earliest wins.
                    var action = enabledActions.First(a => a.IsMatch(deploymentActionSlugPackage));
                    var result = action.Packages.TryGetByIdOrName(deploymentActionSlugPackage.PackageReference.Value);

                    // A failed lookup is warned about and yields a null second item through the as
                    // cast, so the Where below drops that package instead of failing the trigger.
                    if (result is not ISuccessResult)
                    {
                        log.Warn($"Unable to find a package reference match for package '{deploymentActionSlugPackage.PackageReference}' in action '{action.Name}'. Has it been removed from the deployment process?");
                    }

                    return (new DeploymentActionPackage(action.Name.ToDeploymentActionIdOrName(), deploymentActionSlugPackage.PackageReference),
                        result as ISuccessResult<PackageReference>);
                })
                .Where(pair => pair.Item2 != null)
                .Select(pair => new ActionPackageReference(pair.Item1, pair.Item2.Value))
                .AsReadOnly();

            // Package references may hold variable expressions; the evaluator resolves them in the
            // context of this trigger's project, channel and process.
            var evaluatedPackageReferences = await packageReferenceEvaluator.EvaluatePackageReferenceVariables(packageReferences,
                feedProjectTrigger.ProjectTrigger,
                project,
                channel,
                deploymentProcess,
                log,
                cancellationToken);

            // Each evaluated package keeps its action/package pair so the channel rule for that
            // exact pair can be found.
            var packageDetails = evaluatedPackageReferences.Select(ap => new FeedTriggerPackageDetails(ap.DeploymentActionPackage,
                    GetPackageVersionSearchOptions(ap.DeploymentActionPackage, channel),
                    ap.EvaluatedPackageReference))
                .ToList();

            var feedTrigger = new FeedTrigger(feedProjectTrigger.ProjectTriggerId,
                feedProjectTrigger.ProjectTrigger,
                project,
                deploymentProcess,
                channel,
                packageDetails);
            return feedTrigger;
        }

        /// <summary>
        /// Splits filter packages with no enabled matching action into those whose action slug no
        /// longer exists in the process and those whose action exists but was excluded, warning
        /// once for each group.
        /// </summary>
        static void LogMissingOrDisabledActions(FeedProjectTrigger feedProjectTrigger, DeploymentProcess deploymentProcess, ILog log, DeploymentAction[] enabledActions)
        {
            // Distinct slugs, so a trigger watching two packages of one missing action counts that
            // action once.
            var actionsDisabledOrNotInDeploymentProcess = feedProjectTrigger.Filter.Packages
                .Where(pr => !enabledActions.Any(a => a.IsMatch(pr)))
                .Select(pr => pr.DeploymentActionSlug)
                .Distinct()
                .ToArray();

            if (actionsDisabledOrNotInDeploymentProcess.Length == 0)
            {
                return;
            }

            // Despite the name, this takes every resolved action, enabled or not, whose slug is
            // among the unmatched slugs; these were excluded because they are disabled or do not
            // apply to the channel.
            var enabledActionNames = deploymentProcess.GetAllResolvedActions().Where(a => actionsDisabledOrNotInDeploymentProcess.Contains(a.Slug.ToDeploymentActionSlug()))
                .Select(a => a.Name)
                .ToArray();

            // Example: unmatched slugs a, b and c, where only a still exists in the process; one
            // name is found, so removedActions is 2.
            var removedActions = actionsDisabledOrNotInDeploymentProcess.Length - enabledActionNames.Length;
            if (removedActions > 0)
            {
                // Wording is pluralised from the count, so one removed action reads as singular
                // text.
                log.Warn($"{"Action".QuantityString(removedActions)} referenced could not be found." +
                    $"\nThis is due to the {"action".Plural(removedActions)} being removed from the deployment process, but not the trigger." +
                    $"\n{(removedActions == 1 ? "This" : "These")} {"action".Plural(removedActions)} will be removed automatically next time the trigger is updated.");
            }

            if (enabledActionNames.Length > 0)
            {
                log.Warn($"The following disabled {"action".Plural(enabledActionNames.Length)} are referenced: {string.Join(", ", enabledActionNames)}.");
            }
        }

        /// <summary>
        /// Finds the channel rule naming this action package; none yields default options, and
        /// SingleOrDefault throws InvalidOperationException if more than one rule names it.
        /// </summary>
        public static PackageVersionSearchOptions GetPackageVersionSearchOptions(DeploymentActionPackage deploymentActionPackage, Channel channel)
        {
            return channel.Rules.Where(rule => rule.DeploymentActionPackages.Any(x => x.Equals(deploymentActionPackage)))
                .Select(rule => new PackageVersionSearchOptions
                {
                    PreReleaseTag = string.IsNullOrEmpty(rule.Tag) ? null : new Regex(rule.Tag),
                    VersionRange = string.IsNullOrEmpty(rule.VersionRange) ? null : rule.VersionRange
                })
                .SingleOrDefault() ?? new PackageVersionSearchOptions();
        }

        /// <summary>
        /// Pairs a trigger with its already cast action and filter; implementing
        /// IHaveProjectTriggerId lets triggerLogs find the log for each trigger.
        /// </summary>
        private record FeedProjectTrigger(
            ProjectTriggerId ProjectTriggerId,
            ProjectTrigger ProjectTrigger,
            CreateReleaseAction Action, FeedFilter Filter) : IHaveProjectTriggerId;
    }
}
