/*
 * Converts a tag into a TenantTag carrying its canonical id and canonical name.
 */
using Octopus.Core.Model.TagSets;
using Octopus.Variables;

namespace Octopus.Core.Features.Tags
{
    public class TagMapper
    {
        public static TenantTag Map(Tag tag)
        {
            return new TenantTag(tag.CanonicalId, tag.CanonicalName);
        }
    }
}
