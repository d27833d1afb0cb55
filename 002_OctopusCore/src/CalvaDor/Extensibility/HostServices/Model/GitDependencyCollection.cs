using System.Collections.ObjectModel;
using Octopus.Data.Model.Cloning;

namespace CalvaDor.Extensibility.HostServices.Model;

/// <summary>
/// The Git repositories an action uses; at most one of them is the primary dependency (the one with
/// no name). Two collections are equal when they hold equal dependencies in the same order.
/// </summary>
public class GitDependencyCollection : Collection<GitDependency>, IDeepCloneable<GitDependencyCollection>, IEquatable<GitDependencyCollection>
{
    public GitDependencyCollection()
    {
    }

    public GitDependencyCollection(IEnumerable<GitDependency> gitDependencies) : base(gitDependencies.ToList())
    {
    }

    public void AddRange(IEnumerable<GitDependency> gitDependencies)
    {
        foreach (var gitDependency in gitDependencies.ToList())
            Add(gitDependency);
    }

    /// <summary>
    /// Puts <paramref name="gitDependencies"/> in place of all the dependencies held.
    /// </summary>
    public void ReplaceAll(IEnumerable<GitDependency> gitDependencies)
    {
        var replacements = gitDependencies.ToList();
        Clear();
        AddRange(replacements);
    }

    public GitDependency GetByName(string name) => this.GetGitDependencyByName(name);

    public GitDependencyCollection DeepClone() => new(this.Select(d => d.DeepClone()));

    /// <summary>
    /// A read-only view over this collection (not a copy).
    /// </summary>
    public ReadOnlyGitDependencyCollection AsReadOnly() => new(this);

    public bool Equals(GitDependencyCollection? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => obj is GitDependencyCollection other && Equals(other);

    public override int GetHashCode() => this.Aggregate(17, (hash, d) => hash * 31 + d.GetHashCode());
}

/// <summary>
/// The Git repositories an action template uses, which callers may read but not change; changes
/// go through a new <see cref="GitDependencyCollection"/>.
/// </summary>
public class ReadOnlyGitDependencyCollection : IReadOnlyList<GitDependency>, IDeepCloneable<ReadOnlyGitDependencyCollection>, IEquatable<ReadOnlyGitDependencyCollection>
{
    readonly IReadOnlyList<GitDependency> gitDependencies;

    public ReadOnlyGitDependencyCollection(IEnumerable<GitDependency> gitDependencies)
    {
        this.gitDependencies = gitDependencies as IReadOnlyList<GitDependency> ?? gitDependencies.ToList();
    }

    public int Count => gitDependencies.Count;

    public GitDependency this[int index] => gitDependencies[index];

    public GitDependency GetByName(string name) => this.GetGitDependencyByName(name);

    public ReadOnlyGitDependencyCollection DeepClone() => new(gitDependencies.Select(d => d.DeepClone()).ToList());

    public IEnumerator<GitDependency> GetEnumerator() => gitDependencies.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(ReadOnlyGitDependencyCollection? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => obj is ReadOnlyGitDependencyCollection other && Equals(other);

    public override int GetHashCode() => this.Aggregate(17, (hash, d) => hash * 31 + d.GetHashCode());
}

public static class GitDependencyCollectionExtensionMethods
{
    public static bool HasPrimaryGitDependency(this IEnumerable<GitDependency> gitDependencies)
        => gitDependencies.Any(d => d.IsPrimaryDependency);

    /// <summary>
    /// The primary dependency, or null when the action has none.
    /// </summary>
    public static GitDependency? GetPrimaryGitDependency(this IEnumerable<GitDependency> gitDependencies)
        => gitDependencies.FirstOrDefault(d => d.IsPrimaryDependency);

    /// <summary>
    /// The dependency with this name (compared ignoring case); an empty name finds the primary
    /// dependency. Throws when the action has none by that name.
    /// </summary>
    public static GitDependency GetGitDependencyByName(this IEnumerable<GitDependency> gitDependencies, string name)
        => gitDependencies.FirstOrDefault(d => string.Equals(d.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
           ?? throw new KeyNotFoundException($"The action has no Git dependency named '{name}'.");
}
