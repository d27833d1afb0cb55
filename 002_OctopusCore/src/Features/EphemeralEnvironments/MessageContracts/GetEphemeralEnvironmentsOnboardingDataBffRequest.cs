/*
 * Request contract that asks for the onboarding data of one project within one space. The
 * interface's second type argument ties it to GetEphemeralEnvironmentsOnboardingDataBffResponse as
 * its reply type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetEphemeralEnvironmentsOnboardingDataBffRequest : IRequest<GetEphemeralEnvironmentsOnboardingDataBffRequest, GetEphemeralEnvironmentsOnboardingDataBffResponse>
{
    /// <summary>
    /// The protected parameterless constructor lets derived types or reflection create an empty
    /// instance, which is then filled through the public setters.
    /// </summary>
    protected GetEphemeralEnvironmentsOnboardingDataBffRequest() { }
    
    public GetEphemeralEnvironmentsOnboardingDataBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }
    
    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ProjectId ProjectId { get; set; }
}
