using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

namespace CalvaDor.Web.Infrastructure.Csv
{
    public partial class CsvWriterFactory
    {
        partial class TinyTypeConverter
        {
            /// <summary>
            /// Writes a tiny type as its underlying value's text. Null is written as an empty cell.
            /// </summary>
            public string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
            {
                return value?.ToString() ?? "";
            }
        }
    }
}
