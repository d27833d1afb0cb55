/*
 * Narrows a tenant query to rows whose JSON column matches the `tagId` query-string value,
 * searching the stored document rather than a dedicated column. It also returns tagId as a
 * name/value pair.
 */
using System.Collections.Generic;
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterTenantsByTagRule : IQueryStringRule
    {
        public string Description => "Filters the returned tenants by the specified `tag`";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var tagId = context.Request.Query.tagId;

            // A missing or empty tagId leaves the query unfiltered, but whitespace is not trimmed,
            // so a single space still adds the LIKE filter.
            if (string.IsNullOrEmpty(tagId))
            {
                return query;
            }
            return query.Where("[JSON] LIKE @tagId").LikeParameter("tagId", (string)tagId.ToString());
        }
        
        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            var tagId = (string)context.Request.Query.tagId;
            return new KeyValuePair<string, object>("tagId", tagId);
        }            
    }
}
