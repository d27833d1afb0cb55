/*
 * Holds the request for listing insights reports in a space. `Skip` and `Take` are optional paging
 * values, checked by the pagination validators.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts;

[Experimental]
[MessageContract]
public class GetInsightsReportsRequest : IRequest<GetInsightsReportsRequest, GetInsightsReportsResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Both paging values are nullable, so a request may leave out either one.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    protected GetInsightsReportsRequest()
    {
    }

    public GetInsightsReportsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }
}
