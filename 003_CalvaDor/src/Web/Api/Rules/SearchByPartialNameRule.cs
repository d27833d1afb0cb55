/*
 * Narrows a document query to names that match the request's partialName value, and leaves the
 * query untouched when that value is absent or empty.
 */
using Nevermore;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    /// <summary>
    /// * Filters the documents using the specified `partialName` fragment
    /// </summary>
    public class SearchByPartialNameRule : IQueryRule
    {
        public string Description => "Filters the documents using the specified `partialName` fragment";

        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            // Read from the request's query string through a dynamic member.
            var partialName = context.Request.Query.partialName;
            if (string.IsNullOrEmpty(partialName))
                return query;

            string queryString = partialName.ToString();
            // The fragment is bound as a parameter instead of being placed in the SQL text, and
            // matched with LIKE against the Name column.
            return query
                .Where("[Name] LIKE @partialName")
                .LikeParameter("partialName", queryString);
        }
    }
}
