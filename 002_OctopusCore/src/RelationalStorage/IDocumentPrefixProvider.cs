/*
 * Returns the id prefix string for a given document type.
 */
using Octopus.Data.Model;
using Octopus.Data.Storage;

namespace Octopus.Core.RelationalStorage
{
    public interface IDocumentPrefixProvider
    {
        string GetPrefixFor<TDocument>() where TDocument : IId<object>;
    }
}
