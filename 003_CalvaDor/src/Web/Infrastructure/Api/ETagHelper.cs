/*
 * Builds and compares HTTP entity tags tied to the application version string. Static content is
 * tagged with the quoted version alone, while dynamic content adds the document's own tag after
 * the version.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Properties;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ETagHelper
    {
        public const string ResponseHttpHeader = "ETag";
        

        public static bool Matches(IEnumerable<string> browserProvidedTags, string actualServerTag)
        {
            return browserProvidedTags.Any(tag =>
            {
                // Nulls become empty strings and blank client tags never match. A client tag
                // matches either the raw server tag or its version-prefixed form, with quotes
                // ignored on both sides.
                tag ??= "";
                actualServerTag ??= "";

                if (string.IsNullOrWhiteSpace(tag)) return false;
                return actualServerTag.Trim('"') == tag.Trim('"') ||
                       tag.Trim('"') == GetDynamicContentETag(actualServerTag).Trim('"');
            });
        }
        
        public static bool MatchesStaticContent(IEnumerable<string> browserProvidedTags) =>
            Matches(browserProvidedTags, GetStaticContentETag());

        public static string GetStaticContentETag()
        {
            // etag must be surrounded by quotes: https://tools.ietf.org/html/rfc7232#section-2.3
            return "\"" + VersionStamp + "\"";
        }
        
        static readonly string VersionStamp = OctopusApplication.VersionString;

        public static string GetDynamicContentETag(string documentETag)
        {
            var trimmed = documentETag.Trim('"');
            // With stamp V and document tag "abc", the result is "V abc" in quotes, and a blank
            // document tag falls back to the static tag.
            return string.IsNullOrWhiteSpace(trimmed) ? GetStaticContentETag() : $"\"{VersionStamp} {trimmed}\"";
        }
    }
}
