/*
 * Builds the id prefix for a document type: KeyCreation.GetPrefixFor receives the type's table
 * name, and a hyphen is appended to its result.
 */
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage;

public class DocumentPrefixProvider : IDocumentPrefixProvider
{
    private readonly ITableNameProvider tableNameProvider;

    public DocumentPrefixProvider(ITableNameProvider tableNameProvider)
    {
        this.tableNameProvider = tableNameProvider;
    }

    public string GetPrefixFor<TDocument>()
        where TDocument : IId<object>
    {
        return KeyCreation.GetPrefixFor<TDocument>(tableNameProvider.GetTableNameFor<TDocument>()) + "-";
    }
}
