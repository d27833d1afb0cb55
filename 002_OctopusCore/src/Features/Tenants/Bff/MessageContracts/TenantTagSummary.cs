/*
 * Tag display data for a tenant; when Color is not set it keeps a fixed hex default.
 */
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

public class TenantTagSummary
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#333333";
    public TagCanonicalId CanonicalId { get; set; }
}
