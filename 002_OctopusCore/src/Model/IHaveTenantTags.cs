/*
 * Exposes the tenant tags of an object as a get-only collection.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model
{
    public interface IHaveTenantTags
    {
        ReferenceCollection TenantTags { get; }
    }
}
