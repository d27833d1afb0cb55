/*
 * Asks for the current user's dashboard configuration within one space and is answered with
 * GetDashboardConfigurationResponse. The public constructor sets the required SpaceId, while the
 * protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DashboardConfiguration.MessageContracts;

[MessageContract]
public class GetDashboardConfigurationRequest : IRequest<GetDashboardConfigurationRequest, GetDashboardConfigurationResponse>, ISpaceScoped
{
    protected GetDashboardConfigurationRequest()
    {
    }

    public GetDashboardConfigurationRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
}
