/*
 * Declares the entry point for LINQ queries over persisted model types.
 */
using System;
using System.Linq;
using Octopus.Data.Model;

namespace Octopus.Core.RelationalStorage
{
    public interface IQueryFactory
    {
        IQueryable<TModel> Query<TModel>() where TModel : class, ICanBePersisted;

        /// <summary>
        /// The keyed form ignores TKey and forwards to the unkeyed Query.
        /// </summary>
        [Obsolete("Use Query<TModel>() instead")]
        IQueryable<TModel> Query<TModel, TKey>() where TModel : class, ICanBePersisted, IId<TKey> => Query<TModel>();
    }
}
