/*
 * Declares an async step that hydrates a process within a space and returns no value.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.PlatformHub;

public interface IDeployReleaseActionPackageHydrator
{
    Task Hydrate(IProcess process, SpaceId spaceId, CancellationToken cancellationToken);
}
