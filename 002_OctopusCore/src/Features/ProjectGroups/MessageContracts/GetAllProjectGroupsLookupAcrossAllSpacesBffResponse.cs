/*
 * Response carrying lookup entries for project groups from across all spaces. The public
 * constructor stores the collection as given, and the protected one leaves the Required
 * ProjectGroupLookup unset.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
[Experimental]
public class GetAllProjectGroupsLookupAcrossAllSpacesBffResponse
{
    protected GetAllProjectGroupsLookupAcrossAllSpacesBffResponse()
    {
    }
    
    public GetAllProjectGroupsLookupAcrossAllSpacesBffResponse(IReadOnlyCollection<ProjectGroupLookup> projectGroupsLookup)
    {
        ProjectGroupLookup = projectGroupsLookup;
    }

    [Required]
    public IReadOnlyCollection<ProjectGroupLookup> ProjectGroupLookup { get; set; }
}
