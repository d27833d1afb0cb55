/*
 * Stores one published version of a project template: its git ref and commit, version string,
 * publish date, release notes, pre-release flag and a snapshot of the template's content. Create
 * builds that snapshot from the template, its steps, process template usages, order, parameters
 * and variables, and derives the version string and pre-release flag from a single IVersion. The
 * entity configuration keeps the snapshot as an owned type: its JSON property goes through the
 * injected converter and comparer, and its Icon is a nested owned type. The extension query
 * returns the latest published version for each requested slug.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Versioning;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot
{
    /// <summary>
    /// The second column name is built as nameof(ProjectTemplate) + nameof(Slug), which gives
    /// "ProjectTemplateSlug". A second row with the same Version for the same slug is rejected with
    /// the given message.
    /// </summary>
    [Table("ProjectTemplateVersion", Schema = "PlatformHub")]
    [UniqueConstraint(
        "ProjectTemplateVersionVersionUniquePerProjectTemplateSlug",
        "A project template with this version already exists. Please choose a new version.",
        nameof(Version),
        $"{nameof(ProjectTemplate)}{nameof(ProjectTemplateSnapshot.Slug)}"
    )]
    [CanBeInSystemPartition]
    public class ProjectTemplateVersion : Aggregate, IId<ProjectTemplateVersionId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        public ProjectTemplateVersionId Id { get; init; }
        public GitNamedRef GitRef { get; init; }
        public GitCommit GitCommit { get; init; }
        public string Version { get; init; }
        public DateTimeOffset PublishedDate { get; init; }
        public string? ReleaseNotes { get; init; }
        public bool IsPreRelease { get; init; }

        /// <summary>
        /// ProjectTemplate is not a parameter, so Create sets it through an object initializer
        /// after this runs.
        /// </summary>
        protected ProjectTemplateVersion(
            ProjectTemplateVersionId id,
            GitNamedRef gitRef,
            GitCommit gitCommit,
            string version,
            DateTimeOffset publishedDate,
            string? releaseNotes,
            bool isPreRelease) : base()
        {
            Id = id;
            GitRef = gitRef;
            GitCommit = gitCommit;
            Version = version;
            PublishedDate = publishedDate;
            ReleaseNotes = releaseNotes;
            IsPreRelease = isPreRelease;
        }

        public static ProjectTemplateVersion Create(
            ProjectTemplateVersionId id,
            GitNamedRef gitRef,
            GitCommit gitCommit,
            IVersion version,
            DateTimeOffset publishedDate,
            string? releaseNotes,
            ProjectTemplate projectTemplate,
            IReadOnlyList<DeploymentStep> steps,
            IReadOnlyList<ProcessTemplateUsage> processTemplateUsages,
            IReadOnlyList<string> processOrder,
            IReadOnlyList<ProjectTemplateParameter> projectTemplateParameters,
            ReadOnlyVariableCollection variables)
        {
            var projectTemplateSerialized = new ProjectTemplateSnapshot(
                projectTemplate.Name,
                projectTemplate.Slug.ToProjectTemplateSlug(),
                projectTemplate.Description,
                steps,
                processTemplateUsages,
                processOrder,
                projectTemplateParameters,
                variables,
                projectTemplate.Icon);

            // If version.ToString() returns null, an ArgumentException is thrown before anything
            // is built. IsPreRelease is read from the same IVersion, so the stored string and the
            // flag always agree.
            return new ProjectTemplateVersion(
                id,
                gitRef,
                gitCommit,
                version.ToString() ?? throw new ArgumentException("The project template version is required.", nameof(version)),
                publishedDate,
                releaseNotes,
                version.IsPrerelease) { ProjectTemplate = projectTemplateSerialized };
        }

        public ProjectTemplateSnapshot ProjectTemplate { get; init; }
    }

    public class ProjectTemplateVersionEntityTypeConfiguration : IEntityTypeConfiguration<ProjectTemplateVersion>
    {
        /// <summary>
        /// Injected through the constructor and applied in Configure to the snapshot's JSON
        /// property.
        /// </summary>
        JsonValueConverter<ProjectTemplateSnapshot.JsonColumn> jsonConverter;
        JsonValueComparer<ProjectTemplateSnapshot.JsonColumn> jsonValueComparer;

        public ProjectTemplateVersionEntityTypeConfiguration(JsonValueConverter<ProjectTemplateSnapshot.JsonColumn> jsonConverter, JsonValueComparer<ProjectTemplateSnapshot.JsonColumn> jsonValueComparer)
        {
            this.jsonConverter = jsonConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<ProjectTemplateVersion> builder)
        {
            builder.HasKey(p => p.Id);
            // The snapshot is configured as an owned entity, so it has no key of its own and is
            // loaded together with its version.
            builder.OwnsOne(
                p => p.ProjectTemplate,
                p =>
                {
                    // The converter turns the JsonColumn to and from its stored form. The comparer
                    // lets change tracking compare JSON values when it detects modifications.
                    p.Property(ProjectTemplateSnapshot.JsonPropertyName)
                        .HasConversion(jsonConverter, jsonValueComparer);
                    p.OwnsOne(
                        s => s.Icon);
                });
            // DataVersion becomes a row version and acts as the concurrency token on updates.
            builder.Property(p => p.DataVersion).IsRowVersion();
        }
    }

    public static class ProjectTemplateVersionExtensionMethods
    {
        /// <summary>
        /// For each slug, gets the most recent version for that slug
        /// </summary>
        public static async Task<List<ProjectTemplateVersion>> GetLatestSharedVersions(
            this IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> documentStore,
            List<string> sharedTemplateSlugs,
            CancellationToken cancellationToken,
            bool? preRelease = null)
        {
            // A null preRelease skips the pre-release filter, while true or false keeps only
            // matching rows. After grouping by slug, each group keeps its highest PublishedDate.
            // For example, if slug "a" has versions published on two different days, only the
            // later one is returned.
            var query = documentStore
                .AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
                .Query()
                .Where(pt => (!preRelease.HasValue || pt.IsPreRelease == preRelease) &&
                             sharedTemplateSlugs.Contains(pt.ProjectTemplate.Slug.Value))
                .OrderBy(pt => pt.ProjectTemplate.Slug.Value)
                .GroupBy(pt => pt.ProjectTemplate.Slug.Value)
                .Select(g => g.OrderByDescending(x => x.PublishedDate).FirstOrDefault());

            var results = await QueryableExtensionMethods.ToListAsync(query, cancellationToken);

            // Slugs with no matching row form no group and so are absent from the results.
            // WhereNotNull removes any null that FirstOrDefault yields.
            return results.WhereNotNull().ToList();
        }
    }
}
