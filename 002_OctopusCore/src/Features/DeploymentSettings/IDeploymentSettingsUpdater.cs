/*
 * One synchronous Update call takes a DeploymentSettings object, a ModifyProjectCommand and a
 * sequence of deployment actions, and returns a bool.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentSettings
{
    public interface IDeploymentSettingsUpdater
    {
        /// <summary>
        /// DeploymentSettings is qualified as Model.Projects.DeploymentSettings because, inside
        /// this namespace, the bare name would resolve to the enclosing DeploymentSettings
        /// namespace.
        /// </summary>
        bool Update(
            Model.Projects.DeploymentSettings deploymentSettings,
            ModifyProjectCommand command,
            IEnumerable<DeploymentAction> deploymentActions);
    }
}
