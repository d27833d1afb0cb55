/*
 * Defines the two kinds of deployment process id: a plain string for database-stored projects and
 * a project-plus-Git-ref pair for version-controlled ones. Each kind reports its Type, which lets
 * JSON reading pick the concrete record. A database id built by DeriveFromProjectId and a Git id
 * for the same project give the same ToLegacyStringId result. CompareTo only accepts ids of the
 * same kind and throws ArgumentException for any other non-null object.
 */
using System;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

// This is the definitive id for deployment process documents.
public abstract record DeploymentProcessIdentifier : IComparable, IPersistenceTypedId
{
    public abstract DeploymentProcessIdentifierType Type { get; }
    public abstract int CompareTo(object? obj);
    public abstract string ToLegacyStringId();
}

// This id is used by Database projects
[System.Diagnostics.DebuggerDisplay("DeploymentProcessDatabaseId {{ Value = {Value} }}")]
public record DeploymentProcessDatabaseId(string Value) : DeploymentProcessIdentifier, IDatabaseId
{
    public override DeploymentProcessIdentifierType Type => DeploymentProcessIdentifierType.Database;

    public override int CompareTo(object? obj)
    {
        if (obj == null) return 1; // We're greater then null
        // The ordinal comparison orders by character code, ignoring culture, so "B" (66) sorts
        // before "a" (97).
        if (obj is DeploymentProcessDatabaseId legacyId) return string.Compare(Value, legacyId.Value, StringComparison.Ordinal);
        throw new ArgumentException("Object is not a DeploymentProcessDatabaseId");
    }

    public override string ToLegacyStringId() => Value;

    public override string ToString() => ToLegacyStringId();

    /// <summary>
    /// Returns the base type, while DeriveDatabaseIdFromProjectId returns the concrete record; both
    /// build the same value from the owner id string.
    /// </summary>
    public static DeploymentProcessIdentifier DeriveFromProjectId(ProjectId owningProjectId)
        => new DeploymentProcessDatabaseId(DeploymentProcess.GetIdStringForOwner(owningProjectId));

    public static DeploymentProcessDatabaseId DeriveDatabaseIdFromProjectId(ProjectId owningProjectId) => new(DeploymentProcess.GetIdStringForOwner(owningProjectId));
}

// This id is used by Git projects
[System.Diagnostics.DebuggerDisplay("DeploymentProcessGitId {{ ProjectId = {ProjectId}, GitRef = {GitRef} }}")]
public record DeploymentProcessGitId(ProjectId ProjectId, GitRef GitRef) : DeploymentProcessIdentifier, IProjectGitId
{
    public override DeploymentProcessIdentifierType Type => DeploymentProcessIdentifierType.Git;

    public override int CompareTo(object? obj)
    {
        if (obj == null) return 1; // We're greater then null
        if (obj is DeploymentProcessGitId gitId)
        {
            // Orders by project first and breaks ties with the Git ref, so ids for different refs
            // of one project sort next to each other.
            var result = ProjectId.CompareTo(gitId.ProjectId);
            return result == 0 ? GitRef.CompareTo(gitId.GitRef) : result;
        }

        throw new ArgumentException("Object is not a DeploymentProcessGitId");
    }

    /// <summary>
    /// The Git ref is dropped here, so ids for two branches of one project give the same legacy
    /// string and ToString output; use record equality or CompareTo to tell them apart.
    /// </summary>
    public override string ToLegacyStringId() => DeploymentProcess.GetIdStringForOwner(ProjectId);

    public override string ToString() => ToLegacyStringId();
}
