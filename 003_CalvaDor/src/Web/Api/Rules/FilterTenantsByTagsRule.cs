/*
 * Narrows a query to rows whose Id is returned by the SQL function fnAreTagRulesSatisfied. That
 * function is fed the comma-separated `tags` query-string values, each first mapped from a
 * canonical tag name to a tag id. With no tags the query comes back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FilterTenantsByTagsRule : IQueryStringRule
    {
        public string Description => "Filters the returned tenants by the specified `name` fragment";
        public ICanonicalTagNameMapper TagNameMapper { get; set; }

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // A `tags` value that is present but empty still splits into one empty string, so it
            // passes the Any check below.
            string[] tagNames = context.Request.Query.tags.HasValue
                ? ((string) context.Request.Query.tags.Value).Split(',')
                : new string[0];
            if (!tagNames.Any())
                return query;

            // Ids are joined with a pipe on both ends, so tags mapping to ids A and B produce the
            // parameter "|A|B|".
            return query.Where("[Id] IN (SELECT Id FROM [dbo].[fnAreTagRulesSatisfied](@tags))")
                .Parameter("tags", "|" + string.Join("|", tagNames.Select(t => TagNameMapper.GetTagIdFromCanonicalTagName(t))) + "|");
        }

        public KeyValuePair<string, object> QueryStringNameValuePair(ISpecialRuleContext context)
        {
            return new KeyValuePair<string, object>("tags", (string) context.Request.Query.tags);
        }
    }
}
