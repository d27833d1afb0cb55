/*
 * Lists every injected instance, runtime and Octopus feature toggle whose ToBeRemovedBy is earlier
 * than the clock's current UTC time, together with its enabled state, sorted by name. Instance
 * toggles report IsEnabled directly, while runtime and Octopus toggles are queried asynchronously
 * and awaited together.
 */
using System;
using System.Linq;
using NodaTime;
using Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class GetExpiredFeatureTogglesRequestHandler : IHandleRequest<GetExpiredFeatureTogglesRequest, GetExpiredFeatureTogglesResponse>
{
    readonly IEnumerable<InstanceFeatureToggle> availableFeatureToggles;
    readonly IEnumerable<RuntimeFeatureToggle> availableRuntimeFeatureToggles;
    readonly IEnumerable<OctopusFeatureToggle> octopusFeatureToggles;
    readonly IClock clock;

    public GetExpiredFeatureTogglesRequestHandler(
        IEnumerable<InstanceFeatureToggle> availableFeatureToggles,
        IEnumerable<RuntimeFeatureToggle> availableRuntimeFeatureToggles,
        IEnumerable<OctopusFeatureToggle> octopusFeatureToggles,
        IClock clock)
    {
        this.availableFeatureToggles = availableFeatureToggles;
        this.availableRuntimeFeatureToggles = availableRuntimeFeatureToggles;
        this.octopusFeatureToggles = octopusFeatureToggles;
        this.clock = clock;
    }

    public async Task<GetExpiredFeatureTogglesResponse> Handle(GetExpiredFeatureTogglesRequest request, CancellationToken cancellationToken)
    {
        // This is a lazy sequence, evaluated only when the union below enumerates it. The clock is
        // read once per toggle, and the strict less-than excludes a toggle that is due exactly
        // now.
        var instanceExpiredTogglesTask = availableFeatureToggles
            .Where(x => x.ToBeRemovedBy < Instant.FromDateTimeOffset(clock.GetUtcTime()))
            .Select(x => new ExpiredFeatureToggle(x.Name, x.Owner, x.IsEnabled, x.ToBeRemovedBy));

    // Each async lambda starts when Task.WhenAll enumerates the sequence, so all IsEnabled calls
    // are started before any of them is awaited.
    var runtimeExpiredTogglesTask = availableRuntimeFeatureToggles
        .Where(x => x.ToBeRemovedBy < Instant.FromDateTimeOffset(clock.GetUtcTime()))
        .Select(async x => new ExpiredFeatureToggle(x.Name, x.Owner, await x.IsEnabled(cancellationToken), x.ToBeRemovedBy));

    // Octopus toggles report their Slug as the name.
    var octopusExpiredTogglesTask = octopusFeatureToggles
        .Where(x => x.ToBeRemovedBy < Instant.FromDateTimeOffset(clock.GetUtcTime()))
        .Select(async x => new ExpiredFeatureToggle(x.Slug, x.Owner, await x.IsEnabled(cancellationToken), x.ToBeRemovedBy));

        // Union compares by reference here, because neither ExpiredFeatureToggle nor Task
        // overrides equality. Nothing is merged, so toggles with the same name all appear.
        return new(instanceExpiredTogglesTask.Union(await Task.WhenAll(runtimeExpiredTogglesTask.Union(octopusExpiredTogglesTask))).ToArray().OrderBy(x => x.Name).ToArray());
    }
}
