/*
 * Declares one asynchronous filter that yields StaticDeploymentEnvironment values for a project
 * and a channel, starting from an optional array of environment identifiers.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.DeploymentEnvironments
{
    public interface IDeploymentEnvironmentsFilter
    {
        /// <summary>
        /// allEnvironments is nullable, so implementations must accept a null array as well as an
        /// empty one.
        /// </summary>
        Task<IEnumerable<StaticDeploymentEnvironment>> FilterByChannelIdOrProjectId(
                string[]? allEnvironments, ProjectId projectId, ChannelId channelId, CancellationToken cancellationToken);
    }
}
