/*
 * Writes NodaTime Duration values to CSV as text in an HH:mm:ss pattern; reading is not supported.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using NodaTime;

namespace CalvaDor.Web.Infrastructure.Csv
{
    public class DurationConverter : ITypeConverter
    {
        public string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
        {
            if (value != null)
            {
                return ((Duration)value).ToString("HH:mm:ss", null);
            }
            // A null value becomes an empty cell rather than an error.
            return "";
        }

        public object? ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            throw new System.NotSupportedException("Reading durations from CSV is not supported.");
        }
    }
}
