/*
 * Read-only list of cacheable documents. Because the type parameter is covariant, an IDocumentList
 * of a derived type can be used as an IDocumentList of its base.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Util
{
    public interface IDocumentList<out TDocument> where TDocument : class, IId, ICanBeFullTableCached
    {
        IReadOnlyList<TDocument> Value { get; }
    }
}
