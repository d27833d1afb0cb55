/*
 * Writes NodaTime Instant values to CSV as date and time text; reading throws
 * NotSupportedException.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using NodaTime;

namespace CalvaDor.Web.Infrastructure.Csv
{
    public class InstantConverter : ITypeConverter
    {
        public string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
        {
            if (value != null)
            {
                // Seconds are the finest unit in the pattern, so sub-second parts are dropped.
                return ((Instant)value).ToString("yyyy-MM-dd HH:mm:ss", null);
            }
            // Null becomes an empty cell.
            return "";
        }

        public object? ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            throw new System.NotSupportedException("Reading instants from CSV is not supported.");
        }

    }
}
