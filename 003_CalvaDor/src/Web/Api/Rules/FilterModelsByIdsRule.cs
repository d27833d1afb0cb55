/*
 * Restricts a query to the Ids listed in the ids query parameter, and exposes that parameter as a
 * name/value pair.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterModelsByIdsRule : IQueryStringRule
    {
        public string Description => "Filters the returned model by the specified `ids`. The ids can either be comma seperated or the `ids` parameter can be specfied multiple times.";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var idsString = (string) context.Request.Query.ids;

            // Null, empty or whitespace-only ids skip filtering, so every row is returned.
            if (string.IsNullOrWhiteSpace(idsString))
                return query;

            // The string is split on commas, so ids=a,b binds ["a","b"] to the IN list; the
            // entries are not trimmed.
            return query
                .Where("[Id] IN @ids")
                .Parameter("ids", idsString.Split(','));
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            return new KeyValuePair<string, object>("ids", (string) context.Request.Query.ids);
        }
    }
}
