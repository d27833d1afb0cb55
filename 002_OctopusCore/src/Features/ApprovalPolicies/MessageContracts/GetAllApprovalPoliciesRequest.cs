/*
 * Request contract for listing approval policies in a space one page at a time, with an optional
 * name fragment. Attributes on the paging properties supply their validation and API descriptions.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts;

[PublicAPI]
public class GetAllApprovalPoliciesRequest : IRequest<GetAllApprovalPoliciesRequest, PaginatedCollection<ApprovalPolicyResource>>
{
    protected GetAllApprovalPoliciesRequest()
    {
        // This empty constructor is required for deserialization
    }
    /// <summary>
    /// This constructor leaves partialName null. The handler passes it to FilterByPartialName as it
    /// stands.
    /// </summary>
    public GetAllApprovalPoliciesRequest(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, int skip, int take)
    {
        SpaceId = spaceId;
        Skip = skip;
        Take = take;
    }
    
    [Required] public CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId { get; set; }
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
    /// <summary>
    /// The handler reads this lowercase property to narrow results by name.
    /// </summary>
    [Optional]
    public string? partialName { get; set; }
}
