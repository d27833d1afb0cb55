/*
 * Identifier for a runbook process stored in Git, made of a project, a Git reference and a slug.
 * ToString joins all three with slashes. ToLegacyStringId returns only the slug, so ids with the
 * same slug in different projects or on different refs share one legacy id. CompareTo orders by
 * project, then ref, then slug, sorts null first and throws for any other type.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Represents the identifier of a runbook process that is persisted in Git.
    /// </summary>
    [DebuggerDisplay("RunbookProcessGitId {{ ProjectId = {ProjectId}, GitRef = {GitRef}, Slug = {Slug}}}")]
    public record RunbookProcessGitId(
        ProjectId ProjectId,
        GitRef GitRef,
        string Slug
    ) : RunbookProcessIdentifier, IProjectGitId
    {
        /// <summary>
        /// This override provides a more human-readable string representation of the RunbookProcessGitId.
        /// </summary>
        public override string ToString() => $"{ProjectId.Value}/{GitRef.Value}/{Slug}";

        public override RunbookProcessIdentifierType Type => RunbookProcessIdentifierType.Git;

        public override int CompareTo(object obj)
        {
            if (obj is null) return 1;

            if (obj is RunbookProcessGitId other)
            {
                // Each later field only breaks ties. For example, two ids on the same project and
                // ref differ only in Slug, and the ordinal slug comparison decides their order.
                var projectIdComparison = ProjectId.CompareTo(other.ProjectId);
                if (projectIdComparison != 0)
                    return projectIdComparison;
                var gitRefComparison = GitRef.CompareTo(other.GitRef);
                if (gitRefComparison != 0)
                    return gitRefComparison;

                return string.Compare(Slug, other.Slug, StringComparison.Ordinal);
            }

            throw new ArgumentException("Object is not a RunbookProcessGitId");
        }

        public override string ToLegacyStringId() => Slug;
    }
}
