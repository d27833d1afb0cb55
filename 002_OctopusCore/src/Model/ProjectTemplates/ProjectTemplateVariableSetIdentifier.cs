/*
 * Identifies a project template variable set by its template slug, either as a database id or as a
 * Git id that also carries a Git ref. Both kinds share the slug as their string form. Ordering
 * compares slugs ordinally, and Git ids break ties by ref. Comparing with an id of the other kind
 * throws.
 */
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates;

public abstract record ProjectTemplateVariableSetIdentifier(
    ProjectTemplateSlug ProjectTemplateSlug)
    : IComparable, IPersistenceTypedId
{
    public abstract ProjectTemplateVariableSetIdentifierType Type { get; }

    public abstract int CompareTo(object? obj);
    /// <summary>
    /// The string is just the slug, so a database id and a Git id with the same slug print the
    /// same.
    /// </summary>
    public string ToLegacyStringId() => ProjectTemplateSlug.Value;

    public override string ToString() => ToLegacyStringId();
}

public record ProjectTemplateVariableSetDatabaseId(ProjectTemplateSlug ProjectTemplateSlug)
    : ProjectTemplateVariableSetIdentifier(ProjectTemplateSlug), IDatabaseId
{
    public override ProjectTemplateVariableSetIdentifierType Type => ProjectTemplateVariableSetIdentifierType.Database;

    public override int CompareTo(object? obj)
    {
        // A null sorts before any id. Any object of another type, including the Git id kind,
        // throws.
        if (obj is null) return 1;
        if (obj is not ProjectTemplateVariableSetDatabaseId otherDb)
            throw new ArgumentException("Object is not a ProjectTemplateVariableSetDatabaseId");

        return string.Compare(
            ProjectTemplateSlug.Value,
            otherDb.ProjectTemplateSlug.Value,
            StringComparison.Ordinal);

    }

    /// <summary>
    /// Database ids carry nothing but the slug, so deriving one is a direct wrap.
    /// </summary>
    public static ProjectTemplateVariableSetDatabaseId DeriveFromProjectTemplateSlug(ProjectTemplateSlug slug) => new(slug);
}

public record ProjectTemplateVariableSetGitId(
    ProjectTemplateSlug ProjectTemplateSlug,
    GitRef GitRef)
    : ProjectTemplateVariableSetIdentifier(ProjectTemplateSlug), IProjectTemplateGitId
{
    public override ProjectTemplateVariableSetIdentifierType Type => ProjectTemplateVariableSetIdentifierType.Git;

    /// <summary>
    /// Builds the owning template's identifier from this id's own ref and slug.
    /// </summary>
    public ProjectTemplateIdentifier ProjectTemplateId => new ProjectTemplateIdentifier(GitRef, ProjectTemplateSlug);

    public override int CompareTo(object? obj)
    {
        if (obj is null) return 1;
        if (obj is not ProjectTemplateVariableSetGitId otherGit)
            throw new ArgumentException("Object is not a ProjectTemplateVariableSetGitId");

        var result = string.Compare(
            ProjectTemplateSlug.Value,
            otherGit.ProjectTemplateSlug.Value,
            StringComparison.Ordinal);

        // Slugs "web" and "web" compare equal, so the refs decide. Slugs "api" and "web" give a
        // negative result and the refs are never compared.
        return result == 0 ? GitRef.CompareTo(otherGit.GitRef) : result;
    }
}
