/*
 * Validates target tag sets on create and on modify. Create takes the space, the scopes and the
 * tags. Modify takes the stored model together with both the original scopes and the command's
 * scopes, so old and new scopes can be compared.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.TagSets;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets;

public interface ITargetTagSetValidator
{
    Task ValidateForCreate(SpaceId spaceId, TagSetScope[] scopes, IReadOnlyList<TagResource> tags, CancellationToken cancellationToken);
    Task ValidateForModify(TagSet model, TagSetScope[] originalScopes, TagSetScope[] commandScopes, IReadOnlyList<TagResource> commandTags, CancellationToken cancellationToken);
}
