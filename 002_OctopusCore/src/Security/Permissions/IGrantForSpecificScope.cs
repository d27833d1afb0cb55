/*
 * Provides two implementations of IGrantForSpecificScope and helpers over them. A grant is
 * inspected only through Apply, which calls exactly one of two callbacks: the all-documents one
 * for an unrestricted grant, or the subset one with the restricted grant's references. The
 * extension methods build yes/no and id queries on top of Apply, and combine several grants as a
 * union.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Security.Permissions
{
    public class UnrestrictedGrantForSpecificScope<TDocument> : IGrantForSpecificScope<TDocument>
    {
        public T Apply<T>(Func<T> whenHasAccessToAllDocuments, Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments)
        {
            return whenHasAccessToAllDocuments();
        }
    }

    public class RestrictedGrantForSpecificScope<TDocument> : IGrantForSpecificScope<TDocument>
    {
        private readonly ReferenceCollection restrictedDocuments;

        public RestrictedGrantForSpecificScope(ReferenceCollection restrictedDocuments)
        {
            this.restrictedDocuments = restrictedDocuments;
        }

        public T Apply<T>(Func<T> whenHasAccessToAllDocuments, Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments)
        {
            return whenHasAccessToASubsetOfDocuments(restrictedDocuments);
        }
    }

    public static class GrantExtensionMethods
    {
        public static bool IsUnrestricted<T>(this IGrantForSpecificScope<T> grant)
        {
            return grant.Apply(whenHasAccessToAllDocuments: () => true, whenHasAccessToASubsetOfDocuments: _ => false);
        }

        public static IEnumerable<string> GetRestrictedIds<T>(this IGrantForSpecificScope<T> grant)
        {
            // An unrestricted grant contributes no ids, so the id list alone cannot show full
            // access; check IsUnrestricted as well.
            return grant.Apply<IEnumerable<string>>(Enumerable.Empty<string>, ids => ids);
        }

        public static bool IsUnrestricted<T>(this IEnumerable<IGrantForSpecificScope<T>> grants)
        {
            // A single unrestricted grant makes the whole set count as unrestricted.
            return grants.Any(g => g.IsUnrestricted());
        }

        public static IEnumerable<string> GetAllRestrictedIds<T>(this IEnumerable<IGrantForSpecificScope<T>> grants)
        {
            // Example: grants for {A, B} and {B, C} yield A, B and C once each.
            return grants.SelectMany(g => g.GetRestrictedIds()).Distinct();
        }
    }
}
