// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
// It stays in Octopus.Core rather than stubs/Octopus.Variables because it carries Octopus.Core's
// TenantId, and a stand-in project cannot reference the part that references it.
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Variables;

/// <summary>
/// A tenant as tag rules see it: its id and the tags it carries (canonical ids or names).
/// </summary>
public class TenantTags
{
    public TenantTags(TenantId id, IEnumerable<string>? tags)
    {
        Id = id;
        Tags = (tags ?? Array.Empty<string>()).ToArray();
    }

    public TenantId Id { get; }

    public IReadOnlyCollection<string> Tags { get; }

    public override string ToString() => Id.Value;
}
