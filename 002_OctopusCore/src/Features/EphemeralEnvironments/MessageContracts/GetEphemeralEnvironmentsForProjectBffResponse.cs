/*
 * Response for the project ephemeral environment query, holding one page of environments, the
 * status counts and the creation-failed events, all required. Its only constructor takes all
 * three, and it declares no parameterless constructor.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetEphemeralEnvironmentsForProjectBffResponse
{
    public GetEphemeralEnvironmentsForProjectBffResponse(PaginatedCollection<ProjectEphemeralEnvironment> environments, ProjectEphemeralEnvironmentStatusCounts statusCounts, EphemeralEnvironmentCreationFailedEvents ephemeralEnvironmentCreationFailedEvents)
    {
        Environments = environments;
        StatusCounts = statusCounts;
        EphemeralEnvironmentCreationFailedEvents = ephemeralEnvironmentCreationFailedEvents;
    }

    [Required]
    public PaginatedCollection<ProjectEphemeralEnvironment> Environments { get; set; } = null!;

    [Required]
    public ProjectEphemeralEnvironmentStatusCounts StatusCounts { get; set; } = null!;

    [Required]
    public EphemeralEnvironmentCreationFailedEvents EphemeralEnvironmentCreationFailedEvents { get; set; } = null!;
}
