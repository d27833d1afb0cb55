/*
 * Maps the Runbook aggregate to the database with EF Core. The id and the tag owner key are stored
 * as strings through RunbookIdentifierValueConverter. The private Json property is stored as one
 * column through an injected converter and comparer. Tags are mapped as an owned collection keyed
 * by runbook and tag.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RunbookTags;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Persistence.Database.Configuration.EntityTypeConfigurations.Runbook;

internal class RunbookEntityTypeConfiguration : IEntityTypeConfiguration<Model.Projects.Runbook>
{
    private readonly JsonValueConverter<Model.Projects.Runbook.JsonColumn> converter;
    private readonly JsonValueComparer<Model.Projects.Runbook.JsonColumn> comparer;

    public RunbookEntityTypeConfiguration(JsonValueConverter<Model.Projects.Runbook.JsonColumn> converter, JsonValueComparer<Model.Projects.Runbook.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<Model.Projects.Runbook> builder)
    {
        // The id is limited to 50 characters and converted, so only identifier types that the
        // converter accepts can be saved.
        builder.HasKey(r => r.Id);
        builder.Property(r => r.Id)
            .HasMaxLength(50)
            .HasConversion<RunbookIdentifierValueConverter>();

        builder.Property(r => r.Slug)
            .HasMaxLength(210);

        builder.Property(r => r.RunbookProcessId)
            .IsRequired(false);

        builder.Property(r => r.PublishedRunbookSnapshotId)
            .IsRequired(false);

        // Mapped by string name because the property is private; the comparer lets EF detect
        // changes made inside the mutable JsonColumn object.
        builder.Property("Json")
            .HasConversion(converter, comparer);

        // A database row version that is excluded from optimistic concurrency checks.
        builder.Property(d=>d.DataVersion)
            .IsRowVersion()
            .IsConcurrencyToken(false);
        
        // Each tag row has a composite key (RunbookId, TagId) with RunbookId as the foreign key to
        // its runbook, and an index on TagId supports lookups by tag.
        builder.OwnsMany<RunbookTag>(x => x.Tags, tag =>
        {
            tag.Property(t => t.RunbookId)
                .HasMaxLength(50)
                .HasConversion<RunbookIdentifierValueConverter>();
            tag.HasKey(nameof(RunbookTag.RunbookId), nameof(RunbookTag.TagId));
            tag.WithOwner().HasForeignKey(nameof(RunbookTag.RunbookId));
            tag.HasIndex(nameof(RunbookTag.TagId));
        });
    }
}
