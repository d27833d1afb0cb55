/*
 * Builds the variable collections used for release creation and for deployment, starting from
 * project and library variables. Release creation draws only on the channel, project, process,
 * group and initiator. A deployment manifest also uses environment machines, accounts, policies,
 * the previous releases and deployments, the tenant and certificates. Two helpers append machine
 * variables to a collection the caller owns.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Versioning;
using CalvaDor.Web;
using CalvaDor.Web.Api.Actions;

namespace CalvaDor.Orchestration.Deploy.Manifest
{
    public interface IDeploymentManifestFactory
    {
        VariableCollection CreateReleaseCreationVariables(Channel channel, Project project, DeploymentProcess process, ProjectGroup projectGroup, VariableCollection projectVariables, User initiator, VariableCollection libraryVariables);

        /// <summary>
        /// Every input, including tag mapping and action template version lookup, arrives as an
        /// argument.
        /// </summary>
        VariableCollection CreateManifestVariables(
            string listenPrefixes,
            Deployment deployment,
            Project project,
            DeploymentProcess process,
            DeploymentEnvironment environment,
            Release release,
            Channel channel,
            ServerTask task, 
            IList<Machine> environmentMachines,
            IList<Account> environmentAccounts,
            IList<MachinePolicy> machinePolicies,
            RetentionPeriod tentacleRetentionPeriod,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables, 
            Release previousRelease, 
            Release previousReleaseForEnvironment, 
            Deployment previousSuccessfulEnvironmentDeployment, 
            Release currentReleaseForEnvironment,
            Tenant tenant,
            ICanonicalTagNameMapper tagNameMapper,
            VariableCollection tenantVariables,
            IActionTemplateVersionFinder actionTemplateVersionFinder,
            ICollection<Certificate> certificates);

        /// <summary>
        /// These write into the supplied result collection instead of returning a new one.
        /// </summary>
        void CollectMachines(IEnumerable<Machine> environmentMachines, VariableCollection result);
        void CollectMachineByRoleVariables(IEnumerable<Machine> environmentMachines, VariableCollection result);
    }
}
