/*
 * Describes who a query runs as, whether strict assertions apply, and which space partitions it
 * covers. Every derived context comes from Create, which changes only the requested property and
 * copies the rest. The systemRunner and userWithAllPermissions principals given at construction
 * travel into every derived context, so a chain such as
 * ApplyChecksToResultsOnly().AsSystemRunner() still knows both. The original context is never
 * modified.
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

    public class OctopusQueryContext : IOctopusQueryContext
    {
        /// <summary>
        /// These two principals are only handed on to derived contexts and are never exposed.
        /// </summary>
        readonly IOctopusPrincipalInternal systemRunner;
        readonly IOctopusPrincipalInternal userWithAllPermissions;

        /// <summary>
        /// Shorthand constructor that starts with StrictAssertionsForQueries set to true.
        /// </summary>
        public OctopusQueryContext(
            IOctopusPrincipalInternal principal,
            SpacePartitionsDefinition spacePartitionsDefinition,
            IOctopusPrincipalInternal systemRunner,
            IOctopusPrincipalInternal userWithAllPermissions)
            : this(principal, true, spacePartitionsDefinition, systemRunner, userWithAllPermissions)
        {
        }

        public OctopusQueryContext(
            IOctopusPrincipalInternal principal,
            bool strictAssertionsForQueries,
            SpacePartitionsDefinition spacePartitionsDefinition,
            IOctopusPrincipalInternal systemRunner,
            IOctopusPrincipalInternal userWithAllPermissions)
        {
            Principal = principal;
            StrictAssertionsForQueries = strictAssertionsForQueries;
            SpacePartitionsDefinition = spacePartitionsDefinition;
            this.systemRunner = systemRunner;
            this.userWithAllPermissions = userWithAllPermissions;
        }

        public IOctopusPrincipalInternal Principal { get; }

        public bool StrictAssertionsForQueries { get; }

        public SpacePartitionsDefinition SpacePartitionsDefinition { get; }

        /// <summary>
        /// Switching principal keeps the current strictness and partitions.
        /// </summary>
        public IOctopusQueryContext AsUserWithAllPermissions() => Create(userWithAllPermissions, StrictAssertionsForQueries, SpacePartitionsDefinition);
        public IOctopusQueryContext AsSystemRunner() => Create(systemRunner, StrictAssertionsForQueries, SpacePartitionsDefinition);

        public IOctopusQueryContext As(IOctopusPrincipalInternal newPrincipal) => Create(newPrincipal, StrictAssertionsForQueries, SpacePartitionsDefinition);

        /// <summary>
        /// No method here sets the flag back to true, so every context derived from this one keeps
        /// it false.
        /// </summary>
        public IOctopusQueryContext ApplyChecksToResultsOnly() => Create(Principal, false, SpacePartitionsDefinition);

        public IOctopusQueryContext ForSpaceContext(SpacePartitionsDefinition definition) => Create(Principal, StrictAssertionsForQueries, definition);


        /// <summary>
        /// The stored systemRunner and userWithAllPermissions are passed on unchanged, whatever
        /// principal the new context has.
        /// </summary>
        private IOctopusQueryContext Create(IOctopusPrincipalInternal newPrincipal, bool strictAssertionsForQueries, SpacePartitionsDefinition definition) => new OctopusQueryContext(newPrincipal, strictAssertionsForQueries, definition, systemRunner, userWithAllPermissions);
    }
}
