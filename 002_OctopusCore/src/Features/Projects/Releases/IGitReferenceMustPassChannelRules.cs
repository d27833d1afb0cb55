/*
 * Declares an async check of a release's git reference against a channel, given the project.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases;

public interface IGitReferenceMustPassChannelRules
{
    Task Check(Project project, Release release, Channel channel, CancellationToken cancellationToken);
}
