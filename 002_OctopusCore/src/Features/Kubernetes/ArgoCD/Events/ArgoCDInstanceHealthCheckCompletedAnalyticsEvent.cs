/*
 * Behavioural analytics event for a finished Argo CD gateway health check, recorded against the
 * given user and instant.
 */
using NodaTime;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Events
{
    public class ArgoCDInstanceHealthCheckCompletedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public ArgoCDInstanceHealthCheckCompletedAnalyticsEvent(
            UserId userId,
            Instant instant,
            string gatewayName,
            SpaceId spaceId,
            string healthCheckStatus)
            : base("Argo CD Gateway Health Check Completed", userId, instant.ToDateTimeOffset())
        {
            SetAnonymizedEventProperty("Gateway Name", gatewayName);
            SetAnonymizedEventProperty("Space Id", spaceId.Value);
            // Joins the space id's string form and the gateway name with a hyphen, so the pair
            // identifies the gateway rather than the name alone.
            SetAnonymizedEventProperty("Unique Identifier", spaceId + "-" + gatewayName);
            // The health check status is the only property this event sets without anonymization.
            SetEventProperty("health Check Status", healthCheckStatus);
        }
    }
}
