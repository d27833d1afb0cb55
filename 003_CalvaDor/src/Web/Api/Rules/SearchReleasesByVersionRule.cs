/*
 * Narrows a release query to rows whose Version equals or matches a `searchByVersion` fragment
 * from the query string, and returns that key with its raw value. Customize adds the condition
 * only when the parameter holds text.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// Filters releases by an exact or partial version provided using a "searchByVersion" query string parameter.
    /// </summary>
    public class SearchReleasesByVersionRule : IQueryStringRule
    {
        public string Description => "Filters the returned releases by the specified `version` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var queryByVersion = context.Request.Query.searchByVersion;
            // A missing or empty `searchByVersion` leaves the query unfiltered.
            if (string.IsNullOrEmpty(queryByVersion)) return query;

            string version = queryByVersion.ToString();
            // The same text is bound twice. exactfilter goes through Parameter for plain equality,
            // and likefilter goes through LikeParameter for the LIKE match. A row is kept if
            // either one holds, so searchByVersion=1.2 keeps a release whose Version is exactly
            // 1.2 through the equality branch.
            return query.Where("[Version] = @exactfilter OR [Version] LIKE @likefilter")
                .LikeParameter("likefilter", version)
                .Parameter("exactfilter", version);
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            // This key must match the `searchByVersion` field read in Customize and on the next
            // line.
            var key = "searchByVersion";
            var filter = (string) context.Request.Query.searchByVersion;
            return new KeyValuePair<string, object>(key, filter);
        }
    }
}
