/*
 * Request for custom fields across all spaces. It has optional include-space and exclude-space
 * filters, given as strings, and an optional list of scopes.
 */
using System.ComponentModel;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[Experimental]
public class GetCustomFieldsAcrossAllSpacesBffRequest : IRequest<GetCustomFieldsAcrossAllSpacesBffRequest, GetCustomFieldsAcrossAllSpacesBffResponse>
{
    [Description("Filter results to custom field set in space")]
    [Optional]
    public string? FilterBySpace { get; set; }
    
    [Description("Filter results to custom field set not in space")]
    [Optional]
    public string? FilterByExcludedSpace { get; set; }

    /// <summary>
    /// Defaults to an empty collection, which the handler treats as no scope filter; otherwise a
    /// field is kept only when at least one of its scopes appears here.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<CustomFieldScope> Scopes { get; set; } = [];
}
