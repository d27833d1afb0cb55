using System;
using System.Linq;
using Octopus.Data.Model;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public static partial class ServiceMessageHandlerExtensionMethods
{
    /// <summary>
    /// Keeps the documents whose id or name is one of the given values. A null or empty list leaves
    /// the query unfiltered (FilterByIdOrNameWhereNotEmpty is the form that returns nothing then).
    /// </summary>
    public static IQueryable<T> FilterByIdOrName<T>(this IQueryable<T> query, params string?[]? idOrNameCollection)
        where T : class, IDocument
    {
        if (idOrNameCollection is null || idOrNameCollection.Length == 0)
            return query;

        var idOrNames = idOrNameCollection.Where(x => x is not null).Select(x => x!).ToArray();
        return query.Where(x => idOrNames.Contains(x.Id) || idOrNames.Contains(x.Name));
    }
}
