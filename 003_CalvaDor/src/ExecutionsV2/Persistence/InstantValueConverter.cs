/*
 * Lets EF Core store NodaTime Instant properties in DateTimeOffset columns, converting with
 * ToDateTimeOffset on write and FromDateTimeOffset on read.
 */
using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NodaTime;

namespace CalvaDor.ExecutionsV2.Persistence
{
    public class InstantValueConverter : ValueConverter<Instant, DateTimeOffset>
    {
        public InstantValueConverter() : base(instant => instant.ToDateTimeOffset(),
             dateTimeOffset => Instant.FromDateTimeOffset(dateTimeOffset))
        {
        }
    }
}
