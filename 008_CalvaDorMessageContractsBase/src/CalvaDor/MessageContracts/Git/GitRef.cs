using System;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A reference into a Git repository whose kind is known: a named ref (branch or tag) or a commit.
/// Values compare case by case, as Git's do; ordering is by kind name, then by value.
/// </summary>
public abstract class GitRef : CaseSensitiveStringTinyType, IComparable<GitRef>, IComparable
{
    protected GitRef(string value) : base(value)
    {
    }

    public int CompareTo(GitRef? other)
    {
        if (other is null) return 1;
        var byKind = string.CompareOrdinal(GetType().Name, other.GetType().Name);
        return byKind != 0 ? byKind : string.CompareOrdinal(Value, other.Value);
    }

    public int CompareTo(object? obj)
    {
        if (obj is null) return 1;
        return obj is GitRef other ? CompareTo(other) : throw new ArgumentException($"Object must be of type {nameof(GitRef)}", nameof(obj));
    }
}
