/*
 * Declares three asynchronous ways to assemble a VariableCollection from a project, its process,
 * an environment and several variable sources that the caller has already loaded. The three differ
 * in which inputs each takes: one previews variables, one serves deployment creation and one
 * previews a deployment. Each takes a CancellationToken as its last argument.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    public interface IDeploymentManifestFactory
    {
        /// <summary>
        /// Unlike the other two methods, this one takes no deployment, release, server task,
        /// template variables, certificates or accounts.
        /// </summary>
        Task<VariableCollection> CollectForVariablePreview(Project project, IProcess process, DeploymentEnvironmentBase environment, Channel channel, ProjectGroup projectGroup, User initiator, VariableCollection projectVariables, VariableCollection libraryVariables,
            Tenant tenant, Space space, ICanonicalTagNameMapper tagNameMapper, VariableCollection tenantVariables, IActionTemplateVersionFinder actionTemplateVersionFinder, CancellationToken cancellationToken);

        /// <summary>
        /// This is the widest variant. It also takes the Deployment and ServerTask being created,
        /// the listen prefixes, a retention period, release inputs for comparison and the global
        /// default PowerShell edition. previousSnapshot is required, while
        /// previousSnapshotForEnvironment, previousSuccessfulEnvironmentExecution and
        /// currentSnapshotForEnvironment are nullable, so callers may pass null for any of those
        /// three.
        /// </summary>
        Task<VariableCollection> CollectForDeploymentCreation(
            string[] listenPrefixes,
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
            Release? previousSnapshotForEnvironment,
            Deployment? previousSuccessfulEnvironmentExecution,
            Release? currentSnapshotForEnvironment,
            Tenant tenant,
            Space space,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            ICollection<Certificate> certificates,
            ICollection<SpaceAccount> accounts,
            ICollection<PlatformHubAccount> platformHubAccounts,
            PowerShellEdition globalDefaultPowerShellEdition,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the creation variant, this takes an IOctopusPrincipal instead of a User and a
        /// concrete DeploymentProcess instead of IProcess. It also adds a guided-failure flag and a
        /// list of release changes, and it takes no Deployment, ServerTask or earlier-release
        /// inputs.
        /// </summary>
        Task<VariableCollection> CollectForDeploymentPreview(
            bool useGuidedFailure,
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
            CancellationToken cancellationToken);
    }
}
