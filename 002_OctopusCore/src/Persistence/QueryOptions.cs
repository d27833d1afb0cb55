using Octopus.Core.Spaces;

namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Immutable options for running a query. Every modifier returns a new instance and leaves the
    /// original unchanged.
    /// </summary>
    public interface IQueryOptions
    {
        /// <summary>
        /// This defines what user to run the query with.
        /// Use this to set queries to be ran with a user context,
        /// as a system runner, or the default user with all permissions
        /// </summary>
        UserContext RunAs { get; }

        /// <summary>
        /// This defines what space partitions to run a query with,
        /// if one is not given, we will use the CurrentSpaceContext
        /// or we will just query all space partitions
        /// </summary>
        SpacePartitionsDefinition? SpacePartitionsDefinition { get; }

        /// <summary>
        /// This limits generated sql queries at runtime,
        /// if you attempt to query for sensative information it will error
        /// </summary>
        bool StrictAssertionsForQueries { get; }
        IQueryOptions AsSystemRunner(string? explanation = null);
        IQueryOptions AsUserWithAllPermissions(string? explanation = null);

        IQueryOptions ForSpaceContext(SpacePartitionsDefinition definition, string? explanation = null);

        /// <summary>
        /// The explanation argument is not passed on to ForSpaceContext.
        /// </summary>
        public IQueryOptions ForAllSpacePartitions(string? explanation = null)
            => ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

        IQueryOptions ApplyChecksToResultsOnly(string? explanation = null);
        bool AddSystemContext { get; }
        IQueryOptions IncludeSystemContext(string? explanation = null);
    }

    public static class QueryOptions
    {
        /// <summary>
        /// Each access builds a fresh record, with defaults of the current user, no partition
        /// definition, strict assertions on and no system context.
        /// </summary>
        public static IQueryOptions Default => new QueryOptionsRecord();

        /// <summary>
        /// These helpers accept an explanation but do not pass it on, so it has no effect.
        /// </summary>
        public static IQueryOptions AsSystemRunner(string? explanation = null) => Default.AsSystemRunner();
        public static IQueryOptions AsUserWithAllPermissions(string? explanation = null) => Default.AsUserWithAllPermissions();
        public static IQueryOptions ForAllSpacePartitions(string? explanation = null)
            => ForSpaceContext(SpacePartitionsDefinition.AllPartitions());
        public static IQueryOptions ForSystemSpacePartition(string? explanation = null)
            => ForSpaceContext(SpacePartitionsDefinition.SystemOnly());
        public static IQueryOptions ForSpaceContext(SpacePartitionsDefinition definition, string? explanation = null) =>
            Default.ForSpaceContext(definition);
        public static IQueryOptions ApplyChecksToResultsOnly(string? explanation = null) => Default.ApplyChecksToResultsOnly();

        private record QueryOptionsRecord(
            UserContext RunAs = UserContext.Current,
            SpacePartitionsDefinition? SpacePartitionsDefinition = null,
            bool StrictAssertionsForQueries = true,
            bool AddSystemContext = false
        ) : IQueryOptions
        {
            /// <summary>
            /// The explanation is accepted here but not stored anywhere in the record.
            /// </summary>
            IQueryOptions IQueryOptions.AsSystemRunner(string? explanation) => this with { RunAs = UserContext.SystemRunner };
            IQueryOptions IQueryOptions.AsUserWithAllPermissions(string? explanation) => this with { RunAs = UserContext.UserWithAllPermissions };
            IQueryOptions IQueryOptions.ForSpaceContext(SpacePartitionsDefinition definition, string? explanation) => this with {SpacePartitionsDefinition = definition };
            /// <summary>
            /// Turns off StrictAssertionsForQueries. Per the property's doc comment, this lifts the
            /// runtime limits on generated SQL.
            /// </summary>
            IQueryOptions IQueryOptions.ApplyChecksToResultsOnly(string? explanation) => this with {StrictAssertionsForQueries = false};
            IQueryOptions IQueryOptions.IncludeSystemContext(string? explanation) => this with { AddSystemContext = true};
        };
    }
}
