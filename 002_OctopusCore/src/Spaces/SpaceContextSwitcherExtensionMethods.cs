/*
 * Extension overloads that run an action inside a space context, built either from a SpaceId or
 * from an explicit SpacePartitionsDefinition. Each one wraps the caller's action in a lambda and
 * passes it to the switcher's own PerformInSpaceContext, which calls that lambda with the
 * TDependency and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Spaces
{
    public static class SpaceContextSwitcherExtensionMethods
    {
        public static async Task PerformInSpaceContext<TDependency>(this ISpaceContextSwitcher spaceContextSwitcher, SpaceId spaceId, Func<TDependency, CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            await spaceContextSwitcher.PerformInSpaceContext(GetDefinitionForSpaceId(spaceId), async (TDependency dependency, CancellationToken ct) =>
            {
                await action(dependency, ct);
                // The dummy 0 lets an action with no result go through the value-returning form of
                // the call; the value is discarded, so callers never see it.
                return 0;
            }, cancellationToken);
        }

        public static async Task<TReturn> PerformInSpaceContext<TDependency, TReturn>(this ISpaceContextSwitcher spaceContextSwitcher, SpaceId spaceId, Func<TDependency, CancellationToken, Task<TReturn>> action, CancellationToken cancellationToken)
        {
            return await spaceContextSwitcher.PerformInSpaceContext(GetDefinitionForSpaceId(spaceId), async (TDependency dependency, CancellationToken c) =>
            {
                return await action(dependency, c);
            }, cancellationToken);
        }

        public static async Task PerformInSpaceContext<TDependency>(this ISpaceContextSwitcher spaceContextSwitcher, SpacePartitionsDefinition definition, Func<TDependency, CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            await spaceContextSwitcher.PerformInSpaceContext(definition, async (TDependency dependency, CancellationToken ct) =>
            {
                await action(dependency, ct);
                return 0;
            }, cancellationToken);
        }

        static SpacePartitionsDefinition GetDefinitionForSpaceId(SpaceId spaceId)
        {
            // A null SpaceId means system context: null selects SystemOnly, and any other id
            // selects exactly that space.
            if (spaceId == null)
                return SpacePartitionsDefinition.SystemOnly();

            return SpacePartitionsDefinition.SpecificSpace(spaceId);
        }
    }
}
