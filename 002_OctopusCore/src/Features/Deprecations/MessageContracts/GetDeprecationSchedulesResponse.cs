/*
 * Carries the schedule array built by GetDeprecationSchedulesRequestHandler. Each
 * DeprecationSchedule pairs a deprecation id and owner with its soft and hard removal times as
 * DateTimeOffset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Deprecations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts;

[MessageContract]
public class GetDeprecationSchedulesResponse
{
    protected GetDeprecationSchedulesResponse()
    {
    }

    public GetDeprecationSchedulesResponse(DeprecationSchedule[] deprecations)
    {
        Deprecations = deprecations;
    }

    [Required] public DeprecationSchedule[] Deprecations { get; set; }
}

public record DeprecationSchedule(DeprecationUsageId Id, string Owner, DateTimeOffset SoftRemovalDate, DateTimeOffset HardRemovalDate);
