/*
 * Checks an array of tenant tag canonical names asynchronously. It returns a plain Task, so a
 * failed check can surface only as an exception.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.FeatureToggles
{
    public interface IFreeTextTenantTagValidator
    {
        Task EnsureNoFreeTextTenantTags(TagCanonicalName[] tenantTags, CancellationToken cancellationToken);
    }
}
