/*
 * Narrows a document query to rows whose FeedType is one of the comma-separated values in the
 * feedType query parameter, and leaves the query unchanged when no values are given.
 */
using Nevermore;
using Newtonsoft.Json.Linq;
using CalvaDor.Web.Infrastructure.Api;
using System.Linq;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterByFeedTypesRule : IQueryRule
    {
        public string Description => "Filters the documents using the specified `feedType` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // For feedType=a,b this yields ["a","b"]; an absent parameter yields an empty array.
            var feedTypes = context.Request.Query.feedType.HasValue ? ((string)context.Request.Query.feedType.Value).Split(',') : new string[] {};

            if (!feedTypes.Any())
                return query;

            return query.Where("[FeedType] IN @feedTypes").Parameter("feedTypes", feedTypes);
        }
    }
}
