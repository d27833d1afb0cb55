/*
 * Wraps a full-table-cache read of one document type so the store is queried only when Value is
 * first read, and the list is kept for later reads.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;

namespace CalvaDor.Web
{
    public class LazyDocumentList<TDocument> : IDocumentList<TDocument> where TDocument : class, IId, ICanBeFullTableCached
    {
        readonly Lazy<IReadOnlyList<TDocument>> lazyList;

        public LazyDocumentList(IOctopusRelationalStore relationalStore)
        {
            // Lazy's default thread-safe mode runs this factory once, and the transaction lives
            // only for the read.
            this.lazyList = new Lazy<IReadOnlyList<TDocument>>(() =>
            {
                using var transaction = relationalStore.BeginTransaction(name: "LazyDocumentList");
                return relationalStore.FullTableCache.ForReadingOnly.Get<TDocument>(transaction);
            });
        }
        public IReadOnlyList<TDocument> Value => lazyList.Value;
    }
}
