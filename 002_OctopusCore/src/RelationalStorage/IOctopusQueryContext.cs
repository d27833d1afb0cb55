/*
 * Carries the principal, the strict-assertions flag and the space partitions that a query runs
 * under. The As, Apply and For methods each return a context for a different principal, check mode
 * or space.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage
{
    public interface IOctopusQueryContext
    {
        IOctopusPrincipalInternal Principal { get; }

        bool StrictAssertionsForQueries { get; }

        SpacePartitionsDefinition SpacePartitionsDefinition { get; }

        IOctopusQueryContext AsUserWithAllPermissions();
        IOctopusQueryContext AsSystemRunner();
        IOctopusQueryContext As(IOctopusPrincipalInternal newPrincipal);
        IOctopusQueryContext ApplyChecksToResultsOnly();
        IOctopusQueryContext ForSpaceContext(SpacePartitionsDefinition definition);
    }
}
