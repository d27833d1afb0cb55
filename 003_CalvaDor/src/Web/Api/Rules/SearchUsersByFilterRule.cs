/*
 * Narrows a user query to rows whose Username, EmailAddress or DisplayName matches a `filter`
 * fragment from the query string. An empty or missing filter leaves the query unchanged.
 */
using Nevermore;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SearchUsersByFilterRule : IQueryRule
    {
        public string Description => "Filters the users by username/email using the specified `filter` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            var filter = context.Request.Query.filter;
            if (string.IsNullOrEmpty(filter)) return query;

            string partialFilter = filter.ToString();
            // One named parameter is used in all three LIKE tests, so a single LikeParameter
            // binding covers every column. The parentheses keep the three-way OR together as one
            // condition.
            return query.Where("([Username] LIKE @partialFilter OR [EmailAddress] LIKE @partialFilter OR [DisplayName] LIKE @partialFilter)")
                .LikeParameter("partialFilter", partialFilter);
        }
    }
}
