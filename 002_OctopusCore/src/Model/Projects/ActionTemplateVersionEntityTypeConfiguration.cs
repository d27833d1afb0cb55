/*
 * Maps ActionTemplateVersion for EF Core the same way as ActionTemplate: ActionType is capped at
 * 50 characters, and the nested JsonData goes into the Json column through the injected converter
 * and comparer. No DataVersion row version is configured here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects;

public class ActionTemplateVersionEntityTypeConfiguration : IEntityTypeConfiguration<ActionTemplateVersion>
{
    readonly JsonValueConverter<ActionTemplateVersion.JsonData> jsonValueConverter;
    readonly JsonValueComparer<ActionTemplateVersion.JsonData> jsonValueComparer;

    public ActionTemplateVersionEntityTypeConfiguration(JsonValueConverter<ActionTemplateVersion.JsonData> jsonValueConverter,
        JsonValueComparer<ActionTemplateVersion.JsonData> jsonValueComparer)
    {
        this.jsonValueConverter = jsonValueConverter;
        this.jsonValueComparer = jsonValueComparer;
    }

    public void Configure(EntityTypeBuilder<ActionTemplateVersion> builder)
    {
        builder.Property(x => x.ActionType).HasMaxLength(50);
        // The string must match the name of the Json property on ActionTemplateVersion, because
        // the property is mapped by name rather than through a lambda.
        builder.Property("Json").HasConversion(
            jsonValueConverter,
            jsonValueComparer);
    }
}
