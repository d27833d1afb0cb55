/*
 * Builds immutable option sets for persistence commands: which user context the command runs as,
 * which space partitions it targets and whether changes are audited. The static entry points start
 * from one shared default and call the matching interface method. Each of those methods returns a
 * copy of the record with one property changed, so calls can be chained and the shared default is
 * left as it was.
 */
using Octopus.Core.Spaces;

namespace Octopus.Core.Persistence;

public interface ICommandOptions
{
    UserContext RunAs { get; }
    SpacePartitionsDefinition? SpacePartitionsDefinition { get; }
    bool AuditChanges { get; }

    ICommandOptions AsSystemRunner(string? explanation = null);
    ICommandOptions AsUserWithAllPermissions(string? explanation = null);

    ICommandOptions ForSpaceContext(SpacePartitionsDefinition definition, string? explanation = null);

    /// <summary>
    /// A default interface member, so an implementation only has to supply ForSpaceContext to
    /// support targeting every partition.
    /// </summary>
    ICommandOptions ForAllSpacePartitions(string? explanation = null)
        => ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

    ICommandOptions WithoutAuditing(string? explanation = null);
}

public static class CommandOptions
{
    /// <summary>
    /// Runs as the current user, with no partition definition and auditing on; the with expressions
    /// below copy this record rather than change it.
    /// </summary>
    public static ICommandOptions Default { get; } = new CommandOptionsRecord();

    public static ICommandOptions AsSystemRunner(string? explanation = null) => Default.AsSystemRunner();

    public static ICommandOptions AsUserWithAllPermissions(string? explanation = null) => Default.AsUserWithAllPermissions();

    public static ICommandOptions ForAllSpacePartitions(string? explanation = null) => ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

    public static ICommandOptions ForSpaceContext(SpacePartitionsDefinition definition, string? explanation = null) => Default.ForSpaceContext(definition);

    public static ICommandOptions WithoutAuditing(string? explanation = null) => Default.WithoutAuditing();

    record CommandOptionsRecord(UserContext RunAs = UserContext.Current, SpacePartitionsDefinition? SpacePartitionsDefinition = null, bool AuditChanges = true) : ICommandOptions
    {
        ICommandOptions ICommandOptions.AsSystemRunner(string? explanation) => this with { RunAs = UserContext.SystemRunner };

        ICommandOptions ICommandOptions.AsUserWithAllPermissions(string? explanation) => this with { RunAs = UserContext.UserWithAllPermissions };

        ICommandOptions ICommandOptions.ForSpaceContext(SpacePartitionsDefinition definition, string? explanation) => this with { SpacePartitionsDefinition = definition };

        ICommandOptions ICommandOptions.WithoutAuditing(string? explanation) => this with { AuditChanges = false };
    }
}
