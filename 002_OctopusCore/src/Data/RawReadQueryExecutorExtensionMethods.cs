/*
 * Finds one slugged document by its slug, and falls back to a lookup by name when no slug matches.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Data;

public static class RawReadQueryExecutorExtensionMethods
{
    public static TDocument? GetBySlugOrName<TDocument>(this IReadQueryExecutor session, string slug, string name) where TDocument : class, IHaveSlug, IId
    {
        var doc = session.Query<TDocument>().FirstOrDefault(d => d.Slug == slug);
        // The name query runs only when no document matched the slug. Both lookups can return
        // null.
        return doc ?? session.Query<TDocument>().FirstOrDefault(d => d.Name == name);
    }
}
