/*
 * Adds an exact-name filter taken from the name query parameter, and reports that same parameter
 * as a name/value pair so the query string can carry it.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterByNameRule : IQueryStringRule
    {
        public string Description => "Filters the returned item by the exact `name` ";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            dynamic nameQueryString = context.Request.Query.name;

            // A missing or empty name leaves the query unfiltered rather than matching rows with
            // empty names.
            if (String.IsNullOrEmpty(nameQueryString))
                return query;

            // Sets string representation of name to the value from consturct of Dynamic dictionary
            string name = nameQueryString.ToString();

            return query.Where("[Name] = @name").Parameter("name", name);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            var nameParam = "name";
            // Returns the raw value under the key "name", cast to string, even when it is null or
            // empty.
            return new KeyValuePair<string, object>(nameParam, (string) context.Request.Query.name);
        }
    }
}
