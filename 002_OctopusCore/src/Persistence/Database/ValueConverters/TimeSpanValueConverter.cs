/*
 * Stores TimeSpan values as text. Both directions use one shared, static framework
 * TimeSpanConverter.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class TimeSpanValueConverter : ValueConverter<TimeSpan, string>
{
    static readonly TimeSpanConverter Converter = new();

    public TimeSpanValueConverter() : base(x => ConvertTo(x), x => ConvertFrom(x))
    {
    }

    static string ConvertTo(TimeSpan timeSpan)
    {
        return Converter.ConvertToString(timeSpan);
    }

    static TimeSpan ConvertFrom(string str)
    {
        // Text that TimeSpanConverter can't parse makes the read throw instead of yielding a
        // default.
        return (TimeSpan)Converter.ConvertFromString(str);
    }
}
