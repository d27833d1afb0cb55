using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

/// <summary>
/// For a given document type TDocument, find the corresponding table name
/// </summary>
public static class TableName
{
    public static string For<TDocument>() where TDocument : ICanBePersisted => For(typeof(TDocument));

    public static string For(Type documentType) => ForWithSchema(documentType).tableName;

    public static (string schemaName, string tableName) ForWithSchema<TDocument>() where TDocument : ICanBePersisted => ForWithSchema(typeof(TDocument));

    /// <summary>
    /// An inherited TableAttribute counts as well; when it names no schema, dbo is used.
    /// </summary>
    public static (string schemaName, string tableName) ForWithSchema(Type documentType)
    {
        var tableAttribute = documentType.GetCustomAttribute<TableAttribute>(true);
        if (tableAttribute is not null) return (schemaName: tableAttribute.Schema ?? "dbo", tableAttribute.Name);

        // If we don't have a TableAttribute, assume the name we want is the type name and that we want the
        // dbo schema
        return (schemaName: "dbo", documentType.Name);
    }
}
