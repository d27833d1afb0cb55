using System;

namespace CalvaDor.MessageContracts.Features.IssueTrackers;

/// <summary>
/// A work item that build information refers to: its id in the issue tracker it comes from (the
/// source), a link to it and its description. Two links are the same work item when their id and
/// source match; links sort by source, then by id.
/// </summary>
public class WorkItemLink : IEquatable<WorkItemLink>, IComparable<WorkItemLink>
{
    public string Id { get; set; } = default!;

    public string? LinkUrl { get; set; }

    public string? Description { get; set; }

    public string Source { get; set; } = default!;

    public bool Equals(WorkItemLink? other)
        => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal) && string.Equals(Source, other.Source, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is WorkItemLink other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Id, Source);

    public int CompareTo(WorkItemLink? other)
    {
        if (other is null)
            return 1;
        var bySource = string.CompareOrdinal(Source, other.Source);
        return bySource != 0 ? bySource : string.CompareOrdinal(Id, other.Id);
    }
}
