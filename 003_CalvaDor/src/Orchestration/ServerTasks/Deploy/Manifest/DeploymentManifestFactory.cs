/*
 * Builds the VariableCollection for a deployment on top of the shared ExecutionManifestFactory
 * base, whose generic arguments are Deployment, DeploymentId and Release. Variable preview and
 * deployment creation forward straight to base collection methods, adding the stored tag tester
 * factory. Deployment preview instead fills its collection step by step in this class. The
 * protected overrides supply the deployment-specific parts: previous and current release
 * variables, web links to the release and the deployment, release-change variables, and the
 * package skip-if-installed defaults. Instances keep only injected collaborators, set once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Releases;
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
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.ScriptFunctionContribution;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    /// <summary>
    /// Because of the base's generic arguments, every override below receives a Deployment as the
    /// execution and a Release as the snapshot.
    /// </summary>
    public class DeploymentManifestFactory : ExecutionManifestFactory<Deployment, DeploymentId, Release>, IDeploymentManifestFactory
    {
        /// <summary>
        /// Produces release-change variables both from a deployment's stored Changes and from the
        /// list a preview caller passes in.
        /// </summary>
        readonly IDeploymentWorkItemCalculator deploymentWorkItemCalculator;
        /// <summary>
        /// Also handed to the base constructor, and kept here because CollectForDeploymentPreview
        /// passes it to CorrectDeprecatedVariables itself.
        /// </summary>
        readonly SpecialVariableCollector specialVariableCollector;
        /// <summary>
        /// Not passed to the base constructor, so every collection call in this class passes it
        /// explicitly: both forwarding methods, and the preview's user-variable and
        /// template-parameter steps.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;

        /// <summary>
        /// Most dependencies go straight to the base. The work-item calculator and the tag tester
        /// factory go only into this class's fields.
        /// </summary>
        public DeploymentManifestFactory(
            ILogger logger,
            IServerConfigurationStore serverConfigurationStore,
            IDeploymentWorkItemCalculator deploymentWorkItemCalculator,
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
            : base(logger, serverConfigurationStore, controlTypeRegistry, specialVariableCollector, functionRegistrationsContributor, archiveLimitConfigurationStore, configuredFeatureToggleProvider, featureToggleClientIdentifierCreator, featureTogglesFeatureToggle, processTemplateVersionLoader, useUniquePowerShellCachePathFeatureToggle)
        {
            this.deploymentWorkItemCalculator = deploymentWorkItemCalculator;
            this.specialVariableCollector = specialVariableCollector;
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Takes no deployment, release or server task. It forwards to the base overload with null
        /// as that overload's second argument and the stored tag tester factory before the
        /// cancellation token.
        /// </summary>
        public async Task<VariableCollection> CollectForVariablePreview(Project project,
                                                                        IProcess process,
                                                                        DeploymentEnvironmentBase environment,
                                                                        Channel channel,
                                                                        ProjectGroup projectGroup,
                                                                        User initiator, VariableCollection projectVariables,
                                                                        VariableCollection libraryVariables,
                                                                        Tenant tenant,
                                                                        Space space,
                                                                        ICanonicalTagNameMapper tagNameMapper,
                                                                        VariableCollection tenantVariables,
                                                                        IActionTemplateVersionFinder actionTemplateVersionFinder,
                                                                        CancellationToken cancellationToken)
        {
            return await CollectForVariablePreview(project, null, process, environment, channel, projectGroup, initiator,
                                                   projectVariables, libraryVariables, tenant, space, tagNameMapper, tenantVariables, actionTemplateVersionFinder, tagTesterFactory, cancellationToken);
        }

        /// <summary>
        /// Used when a deployment is being created. Unlike the previews, it receives the deployment
        /// itself, its release, the server task, listen prefixes, retention period, the previous
        /// and current releases and the previous successful deployment.
        /// </summary>
        public async Task<VariableCollection> CollectForDeploymentCreation(string[] listenPrefixes,
                                                                           Deployment execution,
                                                                           Project project,
                                                                           IProcess process,
                                                                           DeploymentEnvironmentBase environment,
                                                                           Release snapshot,
                                                                           Channel channel,
                                                                           ServerTask task,
                                                                           RetentionPeriod tentacleRetentionPeriod,
                                                                           ProjectGroup projectGroup,
                                                                           User initiator,
                                                                           VariableCollection projectVariables,
                                                                           VariableCollection libraryVariables,
                                                                           VariableCollection processTemplateVariables,
                                                                           VariableCollection projectTemplateVariables,
                                                                           VariableCollection projectTemplateParameterValues,
                                                                           Release previousSnapshot,
                                                                           Release previousSnapshotForEnvironment,
                                                                           Deployment previousSuccessfulEnvironmentExecution,
                                                                           Release currentSnapshotForEnvironment,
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
            // The argument order must match the base signature exactly. Several neighbouring
            // parameters share the VariableCollection or Release type, so a swapped pair would
            // still compile. Null goes in as the fourth argument, and tagTesterFactory is placed
            // just before the PowerShell edition.
            return await CollectVariablesCommonToDeploymentAndRunbookRunCreation(listenPrefixes,
                                                                                 execution,
                                                                                 project,
                                                                                 null,
                                                                                 process,
                                                                                 environment,
                                                                                 snapshot,
                                                                                 channel,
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
                                                                                 cancellationToken
                );
        }

        /// <summary>
        /// Each of the four inputs is optional and adds variables only when it is non-null. A
        /// Release contributes an Id and Number pair, while the previous successful deployment
        /// contributes only an Id.
        /// </summary>
        protected override void CollectHistoricalVariables(Release previousSnapshot, Release previousSnapshotForEnvironment, Deployment previousSuccessfulEnvironmentExecution, Release currentSnapshotForEnvironment, VariableCollection result)
        {
            if (previousSnapshot != null)
            {
                // With Id?.Value, a release whose Id is null does not throw. The Id variable is
                // then added with a null value, and Number still takes Version.
                result.Add(SpecialVariables.Release.Previous.Id, previousSnapshot.Id?.Value);
                result.Add(SpecialVariables.Release.Previous.Number, previousSnapshot.Version);
            }

            if (previousSnapshotForEnvironment != null)
            {
                result.Add(SpecialVariables.Release.PreviousForEnvironment.Id, previousSnapshotForEnvironment.Id?.Value);
                result.Add(SpecialVariables.Release.PreviousForEnvironment.Number, previousSnapshotForEnvironment.Version);
            }

            // The current release for the environment comes from its own argument, so its pair can
            // be added even when the previous-for-environment pair is not.
            if (currentSnapshotForEnvironment != null)
            {
                result.Add(SpecialVariables.Release.CurrentForEnvironment.Id, currentSnapshotForEnvironment.Id?.Value);
                result.Add(SpecialVariables.Release.CurrentForEnvironment.Number, currentSnapshotForEnvironment.Version);
            }

            if (previousSuccessfulEnvironmentExecution != null)
            {
                result.Add(SpecialVariables.Deployment.PreviousSuccessful.Id, previousSuccessfulEnvironmentExecution.Id?.Value);
            }
        }

        /// <summary>
        /// Resolves the space-scoped release show route with the release's Id, then passes the
        /// resolved URL through RemoveTilde to give the release link variable's value.
        /// </summary>
        protected override VariableDeclaration GenerateSnapshotLink(Release snapshot)
        {
            return new(SpecialVariables.Web.ReleaseLink, RemoveTilde(UrlTemplate.Resolve(Route.Web.ForSpace(snapshot.SpaceId).Releases.Show, new { id = snapshot.Id })));
        }

        /// <summary>
        /// Works like GenerateSnapshotLink, but uses the deployment show route and the deployment's
        /// own SpaceId and Id.
        /// </summary>
        protected override VariableDeclaration GenerateExecutionLink(Deployment execution)
        {
            return new(SpecialVariables.Web.DeploymentLink, RemoveTilde(UrlTemplate.Resolve(Route.Web.ForSpace(execution.SpaceId).Deployments.Show, new { id = execution.Id })));
        }

        /// <summary>
        /// The only extra variables for a deployment: release changes computed by the work-item
        /// calculator from the Changes the deployment carries.
        /// </summary>
        protected override void CollectSpecificVariables(Deployment execution, VariableCollection result)
        {
            deploymentWorkItemCalculator.CollectReleaseChanges(result, execution.Changes);
        }

        /// <summary>
        /// Builds a preview collection without a Deployment, so the caller supplies the guided
        /// failure flag and release changes directly. This method calls none of this class's
        /// historical, link or skip-behaviour overrides.
        /// </summary>
        public async Task<VariableCollection> CollectForDeploymentPreview(bool useGuidedFailure,
                                                                          IList<ReleaseChanges> releaseChanges,
                                                                          Space space,
                                                                          Project project,
                                                                          DeploymentProcess process,
                                                                          DeploymentEnvironmentBase environment,
                                                                          Release release,
                                                                          Channel channel,
                                                                          Tenant tenant,
                                                                          ProjectGroup projectGroup,
                                                                          IOctopusPrincipal initiator,
                                                                          VariableCollection projectVariables,
                                                                          VariableCollection libraryVariables,
                                                                          VariableCollection processTemplateVariables,
                                                                          VariableCollection projectTemplateVariables,
                                                                          VariableCollection projectTemplateParameterValues,
                                                                          ICanonicalTagNameMapper tagNameMapper,
                                                                          VariableCollection tenantVariables,
                                                                          IActionTemplateVersionFinder actionTemplateVersionFinder,
                                                                          ICollection<Certificate> certificates,
                                                                          ICollection<SpaceAccount> accounts,
                                                                          ICollection<PlatformHubAccount> platformHubAccounts,
                                                                          CancellationToken cancellationToken)
        {
            // Every step below fills this one collection in place, so each step runs with
            // everything the earlier steps added.
            var result = new VariableCollection();
            CollectAgentVariables(result);
            VariableCollectionUtilities.CollectEntityContributionVariables(result, project, projectGroup, environment, release, channel, space);
            VariableCollectionUtilities.CollectTagSetVariables(tagNameMapper, result, tenant, environment, project);
            CollectTenantVariables(tenant, tagNameMapper, tenantVariables, result);
            VariableCollectionUtilities.CollectStepVariables(project, release, process, result, projectVariables, libraryVariables, tenantVariables);
            VariableCollectionUtilities.CollectInitiatorVariables(initiator, result);
            // The guided failure value comes from the caller's flag, because this method has no
            // Deployment to read it from.
            CollectGuidedFailureVariables(result, useGuidedFailure);
            VariableCollectionUtilities.CollectUserVariables(project, environment, projectVariables, libraryVariables, processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues, result, process, tagTesterFactory);
            // Runs after every collection step above, so variables added by step, tenant,
            // initiator and user collection are all present when deprecated ones are corrected.
            VariableCollectionUtilities.CorrectDeprecatedVariables(result, specialVariableCollector);

            // Applied once all collecting is done and before either expansion pass runs.
            EnforceArchiveLimitVariables(result);
            // Built once from the certificates, space accounts and Platform Hub accounts, then
            // shared by both expansion calls below.
            var expandables = AllExpandables(certificates, accounts, platformHubAccounts);

            result.ExpandTypedVariables(expandables);
            // Template parameters are expanded after the collection-wide typed expansion, with the
            // same expandables and the stored tag tester factory. This is the only awaited step.
            await ExpandTypedTemplateParameters(result, process, project, environment, tenant, actionTemplateVersionFinder, expandables, tagTesterFactory, cancellationToken);
            // Release changes come from the caller's list and are added after both expansions, so
            // neither expansion pass sees them.
            deploymentWorkItemCalculator.CollectReleaseChanges(result, releaseChanges);
            return result;
        }

        /// <summary>
        /// Two independent sources can add the skip variable: the release's default setting and the
        /// deployment's force-redeploy flag. With neither set, nothing is added.
        /// </summary>
        protected override void CollectSkipBehaviourVariables(VariableCollection result, Deployment execution, Release release)
        {
            // Only a True default adds anything. If the release does not default to skipping, the
            // variable is absent unless the redeploy branch below adds its scoped False.
            if (release.DeploymentSettings.DefaultToSkipIfAlreadyInstalled)
            {
                result.Add(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, bool.TrueString);
            }

            // A forced redeployment adds a second SkipIfAlreadyInstalled of False scoped by a
            // Private value of True. Both declarations are kept, and the scoped one is what
            // overrides the unscoped default when both are present.
            if (execution.ForcePackageRedeployment)
            {
                var scope = new ScopeSpecification(ScopeField.Private, new ScopeValue(bool.TrueString));
                result.Add(new VariableDeclaration(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, bool.FalseString, scope: scope));
            }
        }
    }
}
