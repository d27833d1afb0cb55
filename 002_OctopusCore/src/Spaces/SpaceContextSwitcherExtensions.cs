/*
 * Convenience overloads for ISpaceContextSwitcher that take a space Id or an Action and forward to
 * the switcher's PerformInSpaceContext<TDependency, TReturn> with a SpacePartitionsDefinition. A
 * null space Id selects the system-only definition and any other Id selects a single specific
 * space. Action overloads are wrapped in a function returning a dummy 0 so they can reuse the
 * result-returning call.
 */
using System;

namespace Octopus.Core.Spaces
{
    public static class SpaceContextSwitcherExtensions
    {
        public static void PerformInSpaceContext<TDependency>(this ISpaceContextSwitcher spaceContextSwitcher,
            string spaceId, Action<TDependency> action)
        {
            spaceContextSwitcher.PerformInSpaceContext<TDependency, int>(GetDefinitionForSpaceId(spaceId),
                dependency =>
                {
                    action(dependency);
                    // The 0 is discarded; it only satisfies the Func<TDependency, int> signature.
                    return 0;
                });
        }

        public static TReturn PerformInSpaceContext<TDependency, TReturn>(
            this ISpaceContextSwitcher spaceContextSwitcher,
            string spaceId, Func<TDependency, TReturn> action)
        {
            return spaceContextSwitcher.PerformInSpaceContext<TDependency, TReturn>(
                GetDefinitionForSpaceId(spaceId), action);
        }
        
        public static void PerformInSpaceContext<TDependency>(this ISpaceContextSwitcher spaceContextSwitcher,
            SpacePartitionsDefinition definition, Action<TDependency> action)
        {
            spaceContextSwitcher.PerformInSpaceContext<TDependency, int>(definition,
                dependency =>
                {
                    action(dependency);
                    return 0;
                });
        }

        static SpacePartitionsDefinition GetDefinitionForSpaceId(string spaceId)
        {
            // An empty string is not null, so it still produces a specific-space definition.
            return spaceId == null
                ? SpacePartitionsDefinition.SystemOnly()
                : SpacePartitionsDefinition.SpecificSpace(spaceId);
        }
    }
}
