/*
 * Maps a custom field's Values as owned entities, linked back to their field by a CustomFieldId
 * foreign key and keyed by each value's own Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.CustomFields;

public class CustomFieldEntityTypeConfiguration : IEntityTypeConfiguration<CustomField>
{
    public void Configure(EntityTypeBuilder<CustomField> builder)
    {
        builder.OwnsMany(r => r.Values, b =>
        {
            b.WithOwner().HasForeignKey("CustomFieldId");
            b.HasKey(nameof(CustomFieldValue.Id));
        });
    }
}
