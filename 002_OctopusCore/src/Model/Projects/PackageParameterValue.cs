/*
 * Holds a package-type parameter value for a process template usage: a name kept by the base
 * record, plus an optional package id, a feed and a version string. Equality, hashing, cloning and
 * text output each handle the base record's members first and then these three properties. Two
 * values are equal only when the base members and all three properties match.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

public record PackageParameterValue : ProcessTemplateUsageParameterValue, IDeepCloneable<PackageParameterValue>
{
    public PackageParameterValue(string name, string? packageId, FeedIdOrName feed, string version) : base(name)
    {
        PackageId = packageId;
        Feed = feed;
        Version = version;
    }

    public string? PackageId { get; set; }

    public FeedIdOrName Feed { get; set; }

    public string Version { get; set; }

    public override PackageParameterValue DeepClone()
    {
        // `with { }` runs the protected copy constructor at the bottom, which copies the base
        // members and then PackageId, Feed and Version.
        return this with { };
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("PackageParameterValue");
        builder.Append(" { ");
        // PrintMembers here always returns true, so a space always comes before the closing brace,
        // e.g. "PackageParameterValue { <base members>, PackageId = p, Feed = f, Version = 1.0 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("PackageId = ");
        // The cast selects Append(object), which appends nothing for null, so a null PackageId
        // prints as "PackageId = ".
        builder.Append((object?)PackageId);
        builder.Append(", Feed = ");
        builder.Append(Feed);
        builder.Append(", Version = ");
        builder.Append(Version);
        return true;
    }

    public override int GetHashCode()
    {
        // The running hash is multiplied by a fixed constant before each member's hash is added,
        // so moving a value between members changes the result; a null PackageId contributes 0.
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PackageId)) *
                -1521134295 + EqualityComparer<FeedIdOrName>.Default.GetHashCode(Feed)) * -1521134295 +
                EqualityComparer<string>.Default.GetHashCode(Version);
    }

    public virtual bool Equals(PackageParameterValue? other)
    {
        // Strings are compared with the default comparer, which is ordinal and case-sensitive, so
        // versions "1.0" and "1.0.0" are unequal.
        return (object)this == other || (base.Equals(other) && EqualityComparer<string>.Default.Equals(PackageId, other.PackageId) &&
                                         EqualityComparer<FeedIdOrName>.Default.Equals(Feed, other.Feed) && EqualityComparer<string>.Default.Equals(Version, other.Version));
    }

    protected PackageParameterValue(PackageParameterValue original) : base(original)
    {
        PackageId = original.PackageId;
        Feed = original.Feed;
        Version = original.Version;
    }
}

/// <summary>
/// This positional record's value equality and ToString cover both PackageId and FeedId.
/// </summary>
public record PackageParameterPropertyValue(string? PackageId, string? FeedId);
