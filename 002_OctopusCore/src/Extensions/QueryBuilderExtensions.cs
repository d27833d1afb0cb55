/*
 * Adds optional filters to a Nevermore query builder. A blank or whitespace argument leaves the
 * query unchanged, and each method returns the same builder so calls can be chained.
 */
using Nevermore;

namespace Octopus.Core.Extensions
{
    public static class QueryBuilderExtensions
    {
        public static IQueryBuilder<T> FilterModelsByIds<T>(this IQueryBuilder<T> query, string idsCsv) where T : class
        {
            if (!string.IsNullOrWhiteSpace(idsCsv))
            {
                // Splits on commas as given, without trimming, and binds the pieces as one list
                // parameter for IN.
                query.Where("[Id] IN @ids").Parameter("ids", idsCsv.Split(','));
            }
            return query;
        }

        public static IQueryBuilder<T> SearchModelsByPartialName<T>(this IQueryBuilder<T> query, string partialName) where T : class
        {
            if (!string.IsNullOrWhiteSpace(partialName))
            {
                // The fragment is bound through LikeParameter rather than written into the SQL
                // text.
                query.Where("[Name] LIKE @partialName").LikeParameter("partialName", partialName);
            }
            return query;
        }

        public static IQueryBuilder<T> SearchModelsByExactName<T>(this IQueryBuilder<T> query, string name) where T : class
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Unlike the partial-name search, this keeps only rows whose name equals the
                // value.
                query.Where("[Name] = @name").Parameter("name", name);
            }
            return query;
        }
    }
}
