/*
 * Lets a caller attach a function that rewrites a Nevermore query builder for a reference-type
 * model.
 */
using System;
using Nevermore;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface ICustomQuery<TModel> where TModel : class
    {
        Func<IQueryBuilder<TModel>, IQueryBuilder<TModel>> QueryCustomizer { get; set; }
    }
}
