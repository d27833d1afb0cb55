/*
 * Response wrapping the tag set resources the handler found in a required array. The array is
 * empty rather than null when nothing matches.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[Experimental]
public class GetAllTenantTagSetsAcrossAllSpacesBffResponse : IResponse
{
    public GetAllTenantTagSetsAcrossAllSpacesBffResponse(TagSetResource[] tagSets)
    {
        TagSets = tagSets;
    }

    [Required] 
    public TagSetResource[] TagSets { get; set; }
}
