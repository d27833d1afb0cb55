/*
 * Narrows a library variable set query by content type, parsed case-insensitively from the string;
 * a null or unparseable value returns the query unfiltered rather than empty.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Variables;
using VariableSetContentType = Octopus.Core.Resources.VariableSetContentType;

namespace Octopus.Core.Extensions
{
    public static class LibraryVariableSetQueryableExtensionMethods
    {
        public static IQueryable<LibraryVariableSet> FilterByContentType(this IQueryable<LibraryVariableSet> query, string? contentType)
        {
            if (!Enum.TryParse(contentType!, true, out VariableSetContentType ct))
                return query;
            return query.Where(s => s.ContentType == ct);
        }
    }
}
