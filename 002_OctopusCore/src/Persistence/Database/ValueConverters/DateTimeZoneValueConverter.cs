/*
 * Maps a NodaTime DateTimeZone to a string column and back through the ToWindowsTimeZoneId and
 * ToDateTimeZone extension methods.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NodaTime;
using Octopus.Core.Extensions;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class DateTimeZoneValueConverter : ValueConverter<DateTimeZone, string>
{
    public DateTimeZoneValueConverter() : base(dtz => dtz.ToWindowsTimeZoneId(), str => str.ToDateTimeZone())
    {
    }
}
