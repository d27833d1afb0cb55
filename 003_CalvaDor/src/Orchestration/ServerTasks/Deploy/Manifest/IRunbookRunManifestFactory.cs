/*
 * Declares the runbook counterpart of the deployment manifest contract: two asynchronous methods
 * that assemble a VariableCollection from an already-loaded project, runbook, process, environment
 * and variable inputs. Here snapshots are RunbookSnapshot and executions are RunbookRun, and
 * neither method takes a Channel.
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
using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Manifest
{
    public interface IRunbookRunManifestFactory
    {
        /// <summary>
        /// This is the preview variant. It takes a Runbook alongside the process, but no run,
        /// snapshot, server task, template variables, certificates or accounts.
        /// </summary>
        Task<VariableCollection> CollectForVariablePreview(Project project, Runbook runbook, IProcess process, DeploymentEnvironmentBase environment, ProjectGroup projectGroup, User initiator, VariableCollection projectVariables,
            VariableCollection libraryVariables,
            Tenant tenant, Space space, ICanonicalTagNameMapper tagNameMapper, VariableCollection tenantVariables, IActionTemplateVersionFinder actionTemplateVersionFinder, CancellationToken cancellationToken);

        /// <summary>
        /// This is the creation variant. It also takes the RunbookRun and ServerTask, listen
        /// prefixes, a retention period, template variables, certificates, space and platform hub
        /// accounts and the global PowerShell edition. previousSnapshot is required, while the
        /// environment-specific previous snapshot, the previous successful run and the current
        /// snapshot are nullable.
        /// </summary>
        Task<VariableCollection> CollectForRunbookRunCreation(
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
            RunbookSnapshot? previousSnapshotForEnvironment,
            RunbookRun? previousSuccessfulEnvironmentExecution,
            RunbookSnapshot? currentSnapshotForEnvironment,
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
    }
}
