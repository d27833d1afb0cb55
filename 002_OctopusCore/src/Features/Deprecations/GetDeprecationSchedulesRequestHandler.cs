/*
 * Returns the soft and hard removal schedule of the registered deprecations, converting NodaTime
 * instants to DateTimeOffset. It reads only properties, so it touches no store and runs no feature
 * check.
 */
using Octopus.Core.Features.Deprecations.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Deprecations;

public class GetDeprecationSchedulesRequestHandler : IHandleRequest<GetDeprecationSchedulesRequest, GetDeprecationSchedulesResponse>
{
    private readonly IEnumerable<IDeprecation> deprecations;

    public GetDeprecationSchedulesRequestHandler(IEnumerable<IDeprecation> deprecations)
    {
        this.deprecations = deprecations;
    }
    
    public async Task<GetDeprecationSchedulesResponse> Handle(GetDeprecationSchedulesRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
         return new GetDeprecationSchedulesResponse(
                deprecations.Where(x => x is not ExampleEndpointDeprecation)
                    .Select(x => new DeprecationSchedule(
                        x.DeprecationUsageId,
                        x.Owner,
                        x.SoftRemovalDate.ToDateTimeOffset(),
                        x.HardRemovalDate.ToDateTimeOffset()))
                    .ToArray());
    }
}
