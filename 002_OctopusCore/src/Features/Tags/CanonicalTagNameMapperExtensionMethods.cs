/*
 * Extension that forwards straight to the mapper's own GetCanonicalTagNameFromTagId and returns
 * its result unchanged.
 */
namespace Octopus.Core.Features.Tags
{
    public static class CanonicalTagNameMapperExtensionMethods
    {
        public static string? GetCanonicalTagNameFromTagId(this ICanonicalTagNameMapper canonicalTagNameMapper, string canonicalTagId)
        {
            return canonicalTagNameMapper.GetCanonicalTagNameFromTagId(canonicalTagId);
        }
    }
}
