/*
 * Joins CSP sources with spaces plus one trailing space so the caller can append more tokens, e.g.
 * [a, b] gives "a b "; null or empty input gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public static class ContentSecurityPolicyGeneratorExtensionMethods
    {
        public static string BuildDomainList(this IContentSecurityPolicyGenerator generator, IEnumerable<string> domains)
        {
            if (domains == null || domains.Count() == 0) return string.Empty;
            return string.Join(" ", domains) + " ";
        }
    }
}
