/*
 * Request and response contracts for counting server task approvals in a space by approval state,
 * optionally limited to one approval provider. The response turns a dictionary keyed by state name
 * into three fixed integer fields.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Approvals.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.ServerTaskApproval;


namespace Octopus.Core.Features.Approvals.Bff.MessageContracts;

[MessageContract]
public class GetAllServerTaskApprovalCountsBffRequest : IRequest<GetAllServerTaskApprovalCountsBffRequest, GetAllServerTaskApprovalCountsBffResponse>
{
    public GetAllServerTaskApprovalCountsBffRequest(SpaceId spaceId)
    {           
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// When ProviderId is left unset, the request is not limited to one provider.
    /// </summary>
    [Optional]
    public ApprovalProviderId? ProviderId { get; set; }
}
    
[MessageContract]
public class GetAllServerTaskApprovalCountsBffResponse
{
    protected GetAllServerTaskApprovalCountsBffResponse()
    {
    }

    /// <summary>
    /// Takes the number of approvals per change state, keyed by the state's name; a state with no
    /// key counts as zero.
    /// </summary>
    public GetAllServerTaskApprovalCountsBffResponse(IReadOnlyDictionary<string, int> countsByState)
    {
        // Keys are the enum member names. For example, {"Approved": 3} gives PreApproval 0,
        // Approved 3 and PostApproval 0, and keys with any other name are ignored.
        PreApproval = countsByState.GetValueOrDefault(nameof(ChangeRequestApprovalState.PreApproval));
        Approved = countsByState.GetValueOrDefault(nameof(ChangeRequestApprovalState.Approved));
        PostApproval = countsByState.GetValueOrDefault(nameof(ChangeRequestApprovalState.PostApproval));
    }

    public int PreApproval { get; set; }
    public int Approved { get; set; }
    public int PostApproval { get; set; }
}
