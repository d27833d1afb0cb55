/*
 * Narrows an environment query to rows whose Name matches the request's `name` value through a
 * LIKE parameter, and reports that same value as a query-string pair.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SearchEnvironmentsByNameRule : IQueryStringRule, IQueryRule
    {
        public string Description => "Filters the returned environments by the specified `name` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var name = context.Request.Query.name;

            // A missing or empty `name` leaves the query untouched, so every environment is
            // returned.
            if (!string.IsNullOrEmpty(name))
                return query.Where("[Name] LIKE @name").LikeParameter("name", (string)name.ToString());

            return query;
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            const string name = "name";
            return new KeyValuePair<string, object>(name, (string)context.Request.Query.name);
        }
    }
}
