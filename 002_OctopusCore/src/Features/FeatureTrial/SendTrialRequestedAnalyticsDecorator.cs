/*
 * Wraps another ITrialRequester so that a trial request through either method is followed by an
 * analytics event posted to Amplitude. The inner requester runs first. Only after its task
 * completes is the event built from the current user's id and the clock's time, and then sent. If
 * the inner call throws, no event is sent. If posting the event throws, the caller sees an error
 * even though the trial request itself succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Security;
using NodaTime;

namespace Octopus.Core.Features.FeatureTrial;

public class SendTrialRequestedAnalyticsDecorator : ITrialRequester
{
    private readonly ITrialRequester trialRequester;
    private readonly IAmplitudeAnalyticsService amplitudeAnalyticsService;
    private readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    private readonly IClock clock;

    public SendTrialRequestedAnalyticsDecorator(ITrialRequester trialRequester, IAmplitudeAnalyticsService amplitudeAnalyticsService, IOctopusPrincipalProvider octopusPrincipalProvider, IClock clock)
    {
        this.trialRequester = trialRequester;
        this.amplitudeAnalyticsService = amplitudeAnalyticsService;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.clock = clock;
    }

    public async Task RequestTrial(string requestUri, string typeOfFeature, CancellationToken cancellationToken)
    {
        await trialRequester.RequestTrial(requestUri, typeOfFeature, cancellationToken);
        await SendAnalyticsEvent(typeOfFeature, cancellationToken);
    }

    public async Task RequestTrialV2(string typeOfFeature, CancellationToken cancellationToken)
    {
        await trialRequester.RequestTrialV2(typeOfFeature, cancellationToken);
        await SendAnalyticsEvent(typeOfFeature, cancellationToken);
    }

    /// <summary>
    /// Shared by both request paths, so each path records the same event shape.
    /// </summary>
    private async Task SendAnalyticsEvent(string typeOfFeature, CancellationToken cancellationToken)
    {
        // The timestamp is read from the injected clock when the inner request has finished, not
        // when it began.
        var analyticsEvent = new TrialRequestedAnalyticsEvent(typeOfFeature, octopusPrincipalProvider.UserId, clock.GetCurrentInstant().ToDateTimeOffset());

        // Posted as a one-element batch.
        await amplitudeAnalyticsService.PostBackendEvents([analyticsEvent], cancellationToken);
    }
}
