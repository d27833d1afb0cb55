/*
 * Exposes the static TableName lookup through ITableNameProvider, so callers of the interface get
 * the same resolution: the TableAttribute name, or else the type name, with schema dbo by default.
 */
using Octopus.Core.Configuration;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public class TableNameProvider : ITableNameProvider
{
    public string GetTableNameFor<TDocument>() where TDocument : ICanBePersisted => TableName.For<TDocument>();
    public (string schemaName, string tableName) GetSchemaAndTableNameFor<TDocument>() where TDocument : ICanBePersisted => TableName.ForWithSchema<TDocument>();
    public string GetTableNameFor(Type documentType)
        => TableName.For(documentType);
}
