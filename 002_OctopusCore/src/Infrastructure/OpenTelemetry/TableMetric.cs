/*
 * Carries one row of the table metric queries: table name, schema name, and either a row count or
 * a reserved page count.
 */
namespace Octopus.Core.Infrastructure.OpenTelemetry;

public class TableMetric
{
    public TableMetric(string tableName, string schemaName, long metricValue)
    {
        TableName = tableName;
        SchemaName = schemaName;
        MetricValue = metricValue;
    }

    public string TableName { get; set; }
    public string SchemaName { get; set; }
    public long MetricValue { get; set; }
}
