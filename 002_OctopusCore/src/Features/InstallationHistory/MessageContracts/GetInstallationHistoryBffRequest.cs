/*
 * A pagination request for installation history in which both bounds are optional. The handler
 * treats a missing Skip as 0 and a missing Take as 30.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.InstallationHistory.MessageContracts;

[MessageContract]
public class GetInstallationHistoryBffRequest : IRequest<GetInstallationHistoryBffRequest, GetInstallationHistoryBffResponse>, IOptionalPaginationRequest
{
    [Optional]
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    public int? Skip { get; set; }
        
    [Optional]
    [PaginationTakeDescription]
    [PaginationTakeValidator]
    public int? Take { get; set; }
}
