/*
 * Wraps a read-only list of documents that carry ids and can be fully cached, exposing it
 * unchanged through IDocumentList.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Util
{
    public class DocumentList<TDocument> : IDocumentList<TDocument> where TDocument : class, IId, ICanBeFullTableCached
    {
        public DocumentList(IReadOnlyList<TDocument> value)
        {
            Value = value;
        }

        public IReadOnlyList<TDocument> Value { get; }
    }
}
