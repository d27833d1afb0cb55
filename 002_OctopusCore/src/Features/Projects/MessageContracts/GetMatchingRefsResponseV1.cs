/*
 * Response for the matching-refs request, holding the references as a list plus a separate total
 * count. TotalCount is set independently, and nothing in this class ties it to References.Count.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetMatchingRefsResponseV1
{
    protected GetMatchingRefsResponseV1()
    {
    }
    
    public GetMatchingRefsResponseV1(int totalCount, List<ValidatedGitReferenceResource> references)
    {
        TotalCount = totalCount;
        References = references;
    }

    [Required]
    public int TotalCount { get; set; }
    
    [Required]
    public List<ValidatedGitReferenceResource> References { get; set; } = null!;
}
