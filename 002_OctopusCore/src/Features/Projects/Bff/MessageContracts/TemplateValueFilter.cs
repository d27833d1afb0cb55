/*
 * Abstract base holding optional filters for template values by name, tenants, tags and value
 * status; the arrays start empty and the strings null.
 */
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public abstract class TemplateValueFilter
{
    [Optional] public string? FilterByName { get; set; }
    [Optional] public TenantId[] FilterByTenants { get; set; } = [];
    [Optional] public TagCanonicalId[] FilterByTags { get; set; } = [];
    [Optional] public string? FilterByValueStatus { get; set; }
}
