/*
 * Maps TenantCsvExportRow to CSV columns for writing. Scalar members use CsvHelper's default
 * conversion, and the four list members go through a converter that joins their strings with
 * commas. Columns follow the order of the Map calls in the constructor.
 */
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class FlattenedTenantForCsvClassMap : ClassMap<TenantCsvExportRow>
    {
        public FlattenedTenantForCsvClassMap()
        {
            Map(t => t.TenantId);
            Map(t => t.TenantName);
            MapCommaDelimitedColumn(t => t.TenantTagIds);
            MapCommaDelimitedColumn(t => t.TenantTagNames);
            Map(t => t.ProjectId);
            Map(t => t.ProjectName);
            MapCommaDelimitedColumn(t => t.ProjectEnvironmentIds);
            MapCommaDelimitedColumn(t => t.ProjectEnvironmentNames);
            Map(t => t.ProjectHasMissingVariables);
        }

        /// <summary>
        /// Shared helper for list members. The constraint accepts any IEnumerable&lt;string&gt;
        /// member and attaches StringArrayTypeConverter to it.
        /// </summary>
        private void MapCommaDelimitedColumn<TMember>(System.Linq.Expressions.Expression<System.Func<TenantCsvExportRow, TMember>> accessor) where TMember : System.Collections.Generic.IEnumerable<string>
        {
            Map(accessor).TypeConverter<StringArrayTypeConverter>();
        }

        private class StringArrayTypeConverter : ITypeConverter
        {
            public object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
            {
                // Reading is not supported, so this map can only be used to write CSV.
                throw new System.NotSupportedException();
            }

            public string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
            {
                // A null list gives a null field instead of an exception.
                if (value == null)
                {
                    return null;
                }

                // Joins with commas, e.g. {"Tag-1","Tag-2"} becomes Tag-1,Tag-2, and an empty
                // array becomes an empty string.
                var array = (string[])value;
                return string.Join(",", array);
            }
        }
    }
}
