/*
 * Compares documents by a key built through reflection from their SpaceId, ProjectId and Id
 * properties, so separate instances for the same record count as equal. The hash comes from the
 * same key, which keeps GetHashCode consistent with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git
{
    public class DocumentEqualityComparer<TDocument, TKey> : IEqualityComparer<TDocument> where TDocument : class, IId<TKey>
    {
        public bool Equals(TDocument? x, TDocument? y)
        {
            // Null never equals anything here, not even another null.
            if (x == null)
                return false;

            if (y == null)
                return false;

            if (ReferenceEquals(x, y))
                return true;

            if (GetCompositeId(x) == GetCompositeId(y))
                return true;

            return false;
        }

        public int GetHashCode(TDocument document)
        {
            return GetCompositeId(document).GetHashCode();
        }

        private static string GetCompositeId(TDocument document)
        {
            // Missing properties, unreadable properties and null values drop out; the rest are
            // uppercased and joined with '/'. For example, SpaceId 'Spaces-1' and Id 'Projects-2'
            // with no ProjectId give 'SPACES-1/PROJECTS-2'. The type is not part of the key.
            return new[]
                   {
                       TryGetPropertyValue(document, "SpaceId"),
                       TryGetPropertyValue(document, "ProjectId"),
                       TryGetPropertyValue(document, "Id")
                   }.WhereNotNull()
                    .Select(x => x.ToUpperInvariant())
                    .StringJoin("/");
        }

        private static string? TryGetPropertyValue(object source, string propertyName)
        {
            var type = source.GetType();
            // Uses the runtime type, so properties declared on a subclass of TDocument are found
            // too.
            var property = type.GetProperty(propertyName);
            if (property == null)
                return null;
            if (!property.CanRead)
                return null;
            return property.GetValue(source)?.ToString();
        }
    }
}
