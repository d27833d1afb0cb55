/*
 * Wraps a read-only list of documents; covariant in the document type.
 */
using System.Collections.Generic;
using Octopus.Data.Model;

namespace CalvaDor.Web
{
    public interface IDocumentList<out TDocument> where TDocument : class, IId
    {
        IReadOnlyList<TDocument> Value { get; }
    }
}
