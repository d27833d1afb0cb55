/*
 * Helpers for service message handlers: one throws a combined validation error, one filters
 * documents by id or name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Data.Model;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public static partial class ServiceMessageHandlerExtensionMethods
{
    [DoesNotReturn]
    public static void ActionNotValid(string actionName, IEnumerable<string> errorMessages)
    {
        // Each message is trimmed and given a closing period, so action Foo with "No name" and
        // "Bad id." throws "Foo is invalid. No name. Bad id."
        throw new Exception(actionName + " is invalid. " +
                  string.Join(" ", errorMessages.Select(x => x.Trim()).Select(x => x.EndsWith(".") ? x : x + ".")));
    }

    public static List<T> FilterByIdOrNameWhereNotEmpty<T>(this IQueryable<T> query, params string?[]? idOrNameCollection)
        where T : class, IDocument
    {
        // Null or empty input returns an empty list without running the query.
        if (idOrNameCollection is null || idOrNameCollection.Length == 0)
            return new List<T>();

        return FilterByIdOrName(query, idOrNameCollection).ToList();
    }
}
