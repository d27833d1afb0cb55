/*
 * Request for recent activity logs with optional pagination: Skip and Take may stay null, and when
 * they are given the pagination validator attributes check them.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Retrieves the most recent CalvaDor activity logs.")]
public class GetServerLogsRequest :
    IRequest<GetServerLogsRequest, GetServerLogsResponse>,
    IOptionalPaginationRequest,
    ISystemScoped
{
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    /// <summary>
    /// Defaults to true, so a request that omits this value asks for detailed entries.
    /// </summary>
    [Optional]
    public bool IncludeDetail { get; set; } = true;
}
