/*
 * Behavioural analytics event for the registration of an Argo CD gateway, carrying the user, the
 * time, and the anonymized gateway name, space id and combined identifier.
 */
using NodaTime;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Events
{
    public class ArgoCDInstanceRegisteredAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public ArgoCDInstanceRegisteredAnalyticsEvent(
            UserId userId,
            Instant instant,
            string gatewayName,
            SpaceId spaceId)
            : base("Argo CD Gateway Registered", userId, instant.ToDateTimeOffset())
        {
            SetAnonymizedEventProperty("Gateway Name", gatewayName);
            SetAnonymizedEventProperty("Space Id", spaceId.Value);
            // Built with the same space-hyphen-gateway formula as the health check event, so both
            // events give one gateway the same identifier.
            SetAnonymizedEventProperty("Unique Identifier", spaceId + "-" + gatewayName);
        }
    }
}
