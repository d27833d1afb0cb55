/*
 * Defines two kinds of runbook identifier. One wraps a single database id string; the other
 * combines a project id, a git ref and a slug. Each reports its kind through Type and can be
 * compared only with its own kind. The JSON converter reads the serialized Type value back to pick
 * the concrete record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

[DebuggerDisplay("RunbookDatabaseId {{ Value = {Value} }}")]
public record RunbookDatabaseId(string Value) : RunbookIdentifier, IDatabaseId
{
    /// <summary>
    /// Record equality checks this contract, so a RunbookDatabaseId equals only another
    /// RunbookDatabaseId with the same Value.
    /// </summary>
    protected override Type EqualityContract => typeof(RunbookDatabaseId);

    public override RunbookIdentifierType Type => RunbookIdentifierType.Database;

    public override int CompareTo(object? obj)
    {
        // A null argument sorts before this instance. Values are compared ordinally, by character
        // code, so the order is case-sensitive.
        return obj switch
        {
            null => 1,
            RunbookDatabaseId runbookDatabaseId => string.Compare(Value, runbookDatabaseId.Value, StringComparison.Ordinal),
            _ => throw new ArgumentException("Object is not a RunbookDatabaseId")
        };
    }

    public override string ToLegacyStringId() => Value;

    public override string ToString() => ToLegacyStringId();
}

[DebuggerDisplay("RunbookGitId {{ ProjectId = {ProjectId}, GitRef = {GitRef}, Slug = {Slug}}}")]
public record RunbookGitId(ProjectId ProjectId, GitRef GitRef, string Slug) : RunbookIdentifier, IProjectGitId
{
    public ProjectId ProjectId { get; init; } = ProjectId;
    public GitRef GitRef { get; init; } = GitRef;
    public string Slug { get; init; } = Slug;

    protected override Type EqualityContract => typeof(RunbookGitId);

    public override RunbookIdentifierType Type => RunbookIdentifierType.Git;

    public override int CompareTo(object? obj)
    {
        switch (obj)
        {
            case null:
                return 1;
            case RunbookGitId otherGitRunbook:
            {
                // Orders by project id, then git ref, then slug. Each later key is consulted only
                // when all earlier keys tie.
                var projectIdComparison = ProjectId.CompareTo(otherGitRunbook.ProjectId);
                projectIdComparison = projectIdComparison != 0 ? projectIdComparison : GitRef.CompareTo(otherGitRunbook.GitRef);

                return projectIdComparison == 0
                           ? string.Compare(Slug, otherGitRunbook.Slug, StringComparison.Ordinal)
                           : projectIdComparison;
            }
            default:
                throw new ArgumentException("Object is not a RunbookGitId");
        }
    }

    /// <summary>
    /// The legacy form is only the slug, so git ids that differ in project or ref can share one
    /// legacy string.
    /// </summary>
    public override string ToLegacyStringId() => Slug;

    public override string ToString()
    {
        // A project "Projects-1", ref "main" and slug "deploy" give "Projects-1/main/deploy".
        return $"{ProjectId.Value}/{GitRef.Value}/{Slug}";
    }
}

public class RunbookIdentifierJsonConverter : InheritedClassConverter<RunbookIdentifier, RunbookIdentifierType>
{
    private static readonly IDictionary<RunbookIdentifierType, Type> RunbookIdentifierTypeMappings = new Dictionary<RunbookIdentifierType, Type>
    {
        { RunbookIdentifierType.Database, typeof(RunbookDatabaseId) },
        { RunbookIdentifierType.Git, typeof(RunbookGitId) }
    };

    protected override IDictionary<RunbookIdentifierType, Type> DerivedTypeMappings => RunbookIdentifierTypeMappings;
    /// <summary>
    /// The serialized Type property acts as the discriminator: Database maps to RunbookDatabaseId
    /// and Git maps to RunbookGitId.
    /// </summary>
    protected override string TypeDesignatingPropertyName => nameof(RunbookIdentifier.Type);
}
