/*
 * Validates a list of tag names or ids for a resource type and returns them converted to a list of
 * strings.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags
{
    public interface ITagAssignmentValidator
    {
        List<string> ValidateAndConvertTagAssignments(List<TagCanonicalIdOrName> canonicalNameOrIds, TagSetScope resourceType);
    }
}
