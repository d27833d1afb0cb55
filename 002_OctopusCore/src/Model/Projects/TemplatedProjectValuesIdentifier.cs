/*
 * Identifier types for TemplatedProjectValues: an abstract record with a database-backed kind that
 * wraps a string and a git-backed kind that pairs a project id with a git ref. Both kinds produce
 * the same legacy string for the same project, so a git id's legacy form leaves out the ref.
 * CompareTo only compares ids of the same kind; null sorts before any id, and an id of another
 * type throws ArgumentException. As records, both kinds get value equality over their components.
 */
using System;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects
{
    public abstract record TemplatedProjectValuesIdentifier : IComparable, IPersistenceTypedId
    {
        public abstract TemplatedProjectValuesIdentifierType Type { get; }
        /// <summary>
        /// Each kind implements ordering for its own type only.
        /// </summary>
        public abstract int CompareTo(object? obj);
        public abstract string ToLegacyStringId();
    }

    public enum TemplatedProjectValuesIdentifierType
    {
        Database,
        Git
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000")]
    [System.Diagnostics.DebuggerDisplay("TemplatedProjectValuesDatabaseId {{ Value = {" + nameof(Value) + "} }}")]
    public record TemplatedProjectValuesDatabaseId(string Value) : TemplatedProjectValuesIdentifier, IDatabaseId
    {
        public override TemplatedProjectValuesIdentifierType Type => TemplatedProjectValuesIdentifierType.Database;

        /// <summary>
        /// Ordinal comparison, so it is case-sensitive and culture-independent.
        /// </summary>
        public override int CompareTo(object? obj)
        {
            return obj switch
            {
                null => 1,
                TemplatedProjectValuesDatabaseId x => string.Compare(Value, x.Value, StringComparison.Ordinal),
                _ => throw new ArgumentException($"Object is not a {nameof(TemplatedProjectValuesDatabaseId)}")
            };
        }

        public override string ToLegacyStringId()
        {
            return Value;
        }

        public override string ToString()
        {
            return ToLegacyStringId();
        }

        /// <summary>
        /// Builds the same value as DeriveDatabaseIdFromProjectId, typed as the base identifier.
        /// </summary>
        public static TemplatedProjectValuesIdentifier DeriveFromProjectId(ProjectId owningProjectId)
        {
            return new TemplatedProjectValuesDatabaseId(TemplatedProjectValues.GetIdStringForOwner(owningProjectId));
        }

        public static TemplatedProjectValuesDatabaseId DeriveDatabaseIdFromProjectId(ProjectId owningProjectId)
        {
            return new TemplatedProjectValuesDatabaseId(TemplatedProjectValues.GetIdStringForOwner(owningProjectId));
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000")]
    [System.Diagnostics.DebuggerDisplay("TemplatedProjectValuesGitId {{ ProjectId = {" + nameof(ProjectId) + "}, GitRef = {" + nameof(GitRef) + "} }}")]
    public record TemplatedProjectValuesGitId(ProjectId ProjectId, GitRef GitRef) : TemplatedProjectValuesIdentifier, IProjectGitId
    {
        public override TemplatedProjectValuesIdentifierType Type => TemplatedProjectValuesIdentifierType.Git;

        /// <summary>
        /// Orders by ProjectId first and uses GitRef only to break ties between ids of the same
        /// project.
        /// </summary>
        public override int CompareTo(object? obj)
        {
            if (obj is null) return 1;
            if (obj is not TemplatedProjectValuesGitId x) throw new ArgumentException($"Object is not a {nameof(TemplatedProjectValuesGitId)}");
            var result = ProjectId.CompareTo(x.ProjectId);
            return result != 0 ? result : GitRef.CompareTo(x.GitRef);
        }

        /// <summary>
        /// Two git ids for the same project on different refs give the same legacy string.
        /// </summary>
        public override string ToLegacyStringId()
        {
            return TemplatedProjectValues.GetIdStringForOwner(ProjectId);
        }

        public override string ToString()
        {
            return ToLegacyStringId();
        }
    }
}
