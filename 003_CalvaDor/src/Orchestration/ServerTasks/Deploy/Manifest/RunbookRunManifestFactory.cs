/*
 * Gives the shared execution manifest factory its runbook-run details. Its two public methods
 * forward to base-class collectors, adding the stored tag tester factory and a null argument in
 * the slot after the environment or snapshot. The overrides supply the runbook-specific parts.
 * These are the previous and current snapshot ids and names, the id of the previous successful
 * run, and web links to the snapshot and the run. The skip-if-installed variable is always set to
 * false, and no other execution-specific variables are added.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.MessageContracts;
using CalvaDor.ScriptFunctionContribution;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    /// <summary>
    /// Runbook runs fill the execution, id and snapshot slots of the generic base factory.
    /// </summary>
    public class RunbookRunManifestFactory : ExecutionManifestFactory<RunbookRun, string, RunbookSnapshot>, IRunbookRunManifestFactory
    {
        /// <summary>
        /// Kept here because the base collectors take it as an argument on each call.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;

        /// <summary>
        /// Every dependency except the tag tester factory is handed straight to the base
        /// constructor.
        /// </summary>
        public RunbookRunManifestFactory(
            ILogger logger,
            IServerConfigurationStore serverConfigurationStore,
            IControlTypeRegistry controlTypeRegistry,
            SpecialVariableCollector specialVariableCollector,
            TagTesterFactory tagTesterFactory,
            IScriptFunctionRegistrationsContributor functionRegistrationsContributor,
            IArchiveLimitConfigurationStore archiveLimitConfigurationStore,
            IConfiguredFeatureToggleProvider configuredFeatureToggleProvider,
            IFeatureToggleClientIdentifierCreator featureToggleClientIdentifierCreator,
            FeatureTogglesFeatureToggle featureTogglesFeatureToggle,
            IProcessTemplateVersionLoader processTemplateVersionLoader,
            UseUniquePowerShellCachePathFeatureToggle useUniquePowerShellCachePathFeatureToggle)
            : base(logger, serverConfigurationStore, controlTypeRegistry, specialVariableCollector, functionRegistrationsContributor, archiveLimitConfigurationStore,
                configuredFeatureToggleProvider, featureToggleClientIdentifierCreator, featureTogglesFeatureToggle, processTemplateVersionLoader,
                useUniquePowerShellCachePathFeatureToggle)
        {
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Variable preview passes no listen prefixes, run, snapshot or task, only the inputs
        /// needed to show what variables a runbook would see.
        /// </summary>
        public async Task<VariableCollection> CollectForVariablePreview(
            Project project,
            Runbook runbook,
            IProcess process,
            DeploymentEnvironmentBase environment,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables,
            Tenant tenant,
            Space space,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            CancellationToken cancellationToken)
        {
            // The null fills the parameter after the environment, and tagTesterFactory is added
            // from the field before the cancellation token.
            return await CollectForVariablePreview(
                project,
                runbook,
                process,
                environment,
                null,
                projectGroup,
                initiator,
                projectVariables,
                libraryVariables,
                tenant,
                space,
                tagNameMapper,
                tenantVariables,
                actionTemplateVersionFinder,
                tagTesterFactory,
                cancellationToken);
        }

        /// <summary>
        /// Runbook run creation passes all its inputs through unchanged to the collector shared
        /// with deployments.
        /// </summary>
        public async Task<VariableCollection> CollectForRunbookRunCreation(
            string[] listenPrefixes,
            RunbookRun execution,
            Project project,
            Runbook runbook,
            IProcess process,
            DeploymentEnvironmentBase environment,
            RunbookSnapshot snapshot,
            ServerTask task,
            RetentionPeriod tentacleRetentionPeriod,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables,
            VariableCollection processTemplateVariables,
            VariableCollection projectTemplateVariables,
            VariableCollection projectTemplateParameterValues,
            RunbookSnapshot previousSnapshot,
            RunbookSnapshot previousSnapshotForEnvironment,
            RunbookRun previousSuccessfulEnvironmentExecution,
            RunbookSnapshot currentSnapshotForEnvironment,
            Tenant tenant,
            Space space,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            ICollection<Certificate> certificates,
            ICollection<SpaceAccount> accounts,
            ICollection<PlatformHubAccount> platformHubAccounts,
            PowerShellEdition globalDefaultPowerShellEdition,
            CancellationToken cancellationToken)
        {
            // The null is passed in the slot after the snapshot, and tagTesterFactory is added
            // before the PowerShell edition.
            return await CollectVariablesCommonToDeploymentAndRunbookRunCreation(listenPrefixes,
                execution,
                project,
                runbook,
                process,
                environment,
                snapshot,
                null,
                task,
                tentacleRetentionPeriod,
                projectGroup,
                initiator,
                projectVariables,
                libraryVariables,
                processTemplateVariables,
                projectTemplateVariables,
                projectTemplateParameterValues,
                previousSnapshot,
                previousSnapshotForEnvironment,
                previousSuccessfulEnvironmentExecution,
                currentSnapshotForEnvironment,
                tenant,
                space,
                tagNameMapper,
                tenantVariables,
                actionTemplateVersionFinder,
                certificates,
                accounts,
                platformHubAccounts,
                tagTesterFactory,
                globalDefaultPowerShellEdition,
                cancellationToken);
        }

        /// <summary>
        /// Each pair is added only when its source is non-null, so on a first run there are no
        /// Previous variables at all rather than empty values.
        /// </summary>
        protected override void CollectHistoricalVariables(RunbookSnapshot previousSnapshot, RunbookSnapshot previousSnapshotForEnvironment,
            RunbookRun previousSuccessfulEnvironmentExecution, RunbookSnapshot currentSnapshotForEnvironment, VariableCollection result)
        {
            if (previousSnapshot != null)
            {
                result.Add(SpecialVariables.RunbookSnapshot.Previous.Id, previousSnapshot.Id);
                result.Add(SpecialVariables.RunbookSnapshot.Previous.Name, previousSnapshot.Name);
            }

            if (previousSnapshotForEnvironment != null)
            {
                result.Add(SpecialVariables.RunbookSnapshot.PreviousForEnvironment.Id, previousSnapshotForEnvironment.Id);
                result.Add(SpecialVariables.RunbookSnapshot.PreviousForEnvironment.Name, previousSnapshotForEnvironment.Name);
            }

            if (currentSnapshotForEnvironment != null)
            {
                result.Add(SpecialVariables.RunbookSnapshot.CurrentForEnvironment.Id, currentSnapshotForEnvironment.Id);
                result.Add(SpecialVariables.RunbookSnapshot.CurrentForEnvironment.Name, currentSnapshotForEnvironment.Name);
            }

            // For the previous successful run only the Id is recorded; no name is added.
            if (previousSuccessfulEnvironmentExecution != null)
            {
                result.Add(SpecialVariables.RunbookRun.PreviousSuccessful.Id, previousSuccessfulEnvironmentExecution.Id);
            }
        }

        /// <summary>
        /// Resolves the space's runbook snapshot route with the snapshot id, then passes the path
        /// through the inherited RemoveTilde before storing it.
        /// </summary>
        protected override VariableDeclaration GenerateSnapshotLink(RunbookSnapshot snapshot)
        {
            return new VariableDeclaration(
                SpecialVariables.Web.RunbookSnapshotLink,
                RemoveTilde(UrlTemplate.Resolve(Route.Web.ForSpace(snapshot.SpaceId).RunbookSnapshots.Show, new { id = snapshot.Id })));
        }

        /// <summary>
        /// Built like the snapshot link, but from the run's space and its own route, with the run
        /// id filled in.
        /// </summary>
        protected override VariableDeclaration GenerateExecutionLink(RunbookRun execution)
        {
            return new VariableDeclaration(
                SpecialVariables.Web.RunbookRunLink,
                RemoveTilde(UrlTemplate.Resolve(Route.Web.ForSpace(execution.SpaceId).RunbookRuns.Show, new { id = execution.Id })));
        }

        /// <summary>
        /// Left empty: runbook runs contribute no execution-specific variables at this point in the
        /// base collection.
        /// </summary>
        protected override void CollectSpecificVariables(RunbookRun execution, VariableCollection result)
        {
        }

        protected override void CollectSkipBehaviourVariables(VariableCollection result, RunbookRun execution, RunbookSnapshot snapshot)
        {
            // bool.ToString gives "False", so every runbook run carries this value whatever the
            // snapshot or execution.
            result.Add(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, false.ToString());
        }
    }
}
