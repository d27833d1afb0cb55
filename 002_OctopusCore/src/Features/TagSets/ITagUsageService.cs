/*
 * Finds where tags are used, either for the given tag ids or for a whole tag set, and returns the
 * result as TagUsages.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.TagSets;

namespace Octopus.Core.Features.TagSets;

public interface ITagUsageService
{
    Task<TagUsages> FindUsagesForTags(IEnumerable<string> tagIds, CancellationToken cancellationToken);
    Task<TagUsages> FindUsagesForTags(TagSet tagSet, CancellationToken cancellationToken);
}
