/*
 * Restricts a query to a fixed set of Ids supplied at construction and never reads the request;
 * the same set is reported as the ids query-string value.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterModelsByStaticIdsRule : IQueryStringRule
    {
        /// <summary>
        /// Holds the constructor's params array; calling the constructor with no arguments stores
        /// an empty array.
        /// </summary>
        private readonly IReadOnlyCollection<string> ids;

        public FilterModelsByStaticIdsRule(params string[] ids)
        {
            this.ids = ids;
        }

        public string Description => "Filters the returned model by the specified `ids`. The ids can either be comma seperated or the `ids` parameter can be specfied multiple times.";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            return query
                .Where("[Id] IN @ids")
                .Parameter("ids", ids);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            // The value is the collection itself, not a comma-joined string.
            return new KeyValuePair<string, object>("ids", ids);
        }
    }
}
