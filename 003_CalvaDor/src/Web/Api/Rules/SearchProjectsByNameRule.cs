/*
 * Narrows a query to rows whose Name matches a `name` fragment taken from the request's query
 * string, and separately returns that same key with its raw value. Customize changes the query
 * only when the parameter holds text, and QueryStringNameValuePair reads the same field without
 * that check.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// Filters projects by a name fragment provided using a "name" query string parameter.
    /// </summary>
    public class SearchProjectsByNameRule : IQueryStringRule
    {
        public string Description => "Filters the returned projects by the specified `name` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var name = context.Request.Query.name;
            // A missing or empty `name` adds no condition and returns the incoming query as it is.
            if (string.IsNullOrEmpty(name)) return query;

            string fragment = name.ToString();
            // The fragment is bound as a parameter rather than written into the SQL text, and
            // LikeParameter supplies it for the LIKE match.
            return query
                .Where("[Name] LIKE @name")
                .LikeParameter("name", fragment);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            // This key must stay the same as the `name` field read here and in Customize.
            var key = "name";
            var filter = (string) context.Request.Query.name;
            return new KeyValuePair<string, object>(key, filter);
        }
    }
}
