/*
 * Stores a NodaTime Instant as a DateTimeOffset column, using NodaTime's ToDateTimeOffset (zero
 * offset) and ToInstant.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NodaTime;
using NodaTime.Extensions;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class InstantValueConverter : ValueConverter<Instant, DateTimeOffset>
{
    public InstantValueConverter() : base(instant => instant.ToDateTimeOffset(), dateTimeOffset => dateTimeOffset.ToInstant())
    {
    }
}
