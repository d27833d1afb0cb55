/*
 * Maps persisted document types to table names. The schema-and-table lookup has a default body
 * that delegates to TableName.ForWithSchema.
 */
using System;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public interface ITableNameProvider
{
    public (string schemaName, string tableName) GetSchemaAndTableNameFor<TDocument>() where TDocument : ICanBePersisted
    {
        return TableName.ForWithSchema<TDocument>();
    }

    string GetTableNameFor<TDocument>() where TDocument : ICanBePersisted;
    string GetTableNameFor(Type documentType);
}
