/*
 * Declares a synchronous check of a release's selected git resources against a channel and
 * deployment process.
 */
using System.Threading;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases;

public interface ISelectedGitResourcesMustPassChannelRules
{
    void Check(Release release, Channel channel, DeploymentProcess deploymentProcess, CancellationToken cancellationToken);
}
