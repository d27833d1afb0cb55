/*
 * Declares an asynchronous, cancellable mapper that turns model DeploymentSettings into a
 * DeploymentSettingsResource, so implementations may await other work.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings
{
    public interface ICreateDeploymentSettingsResourceFromDeploymentSettings
    {
        Task<DeploymentSettingsResource> Create(DeploymentSettings source, CancellationToken cancellationToken);
    }
}
