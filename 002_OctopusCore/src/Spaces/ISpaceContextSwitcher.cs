/*
 * Runs an async action inside the space context described by a definition, supplying the action a
 * TDependency and returning its result.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    public interface ISpaceContextSwitcher
    {
        Task<TReturn> PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition,
            Func<TDependency, CancellationToken, Task<TReturn>> action,
            CancellationToken cancellationToken);
    }
}
