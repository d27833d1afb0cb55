/*
 * Configures Entity Framework Core to store the queue item's "Json" property through an injected
 * JSON value converter for its JsonColumn type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.AutoDeployQueueItem;

class AutoDeployQueueItemEntityTypeConfiguration : IEntityTypeConfiguration<AutoDeployQueueItem>
{
    readonly JsonValueConverter<AutoDeployQueueItem.JsonColumn> jsonValueConverter;

    public AutoDeployQueueItemEntityTypeConfiguration(JsonValueConverter<AutoDeployQueueItem.JsonColumn> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<AutoDeployQueueItem> builder)
    {
        // The property is named by a string, so it must match the member on AutoDeployQueueItem
        // exactly; the compiler cannot check that name.
        builder.Property("Json").HasConversion(jsonValueConverter);
    }
}
