/*
 * Holds a fixed read-only list of documents behind IDocumentList, such as the tag sets that
 * CanonicalTagNameMapper searches.
 */
using System.Collections.Generic;
using Octopus.Data.Model;

namespace CalvaDor.Web
{
    public class DocumentList<TDocument> : IDocumentList<TDocument> where TDocument : class, IId
    {
        public DocumentList(IReadOnlyList<TDocument> value)
        {
            Value = value;
        }

        public IReadOnlyList<TDocument> Value { get; }
    }
}
