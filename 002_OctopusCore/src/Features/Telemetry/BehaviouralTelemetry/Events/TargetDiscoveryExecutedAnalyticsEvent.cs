/*
 * Records a target discovery run as a user event. It stores the cloud provider, authentication
 * method, deployment target type id and step type as plain, non-anonymized properties set in one
 * chained call.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class TargetDiscoveryExecutedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public TargetDiscoveryExecutedAnalyticsEvent(string deploymentTargetTypeId,
        string stepType,
        string cloudProvider,
        string authenticationMethod,
        UserId userId,
        DateTimeOffset time) : base("Target Discovery Executed", userId, time)
    {
        SetEventProperty("Cloud Provider Type", cloudProvider)
            .SetEventProperty("Authentication Method", authenticationMethod)
            .SetEventProperty("Deployment Target Type", deploymentTargetTypeId)
            .SetEventProperty("Step Type", stepType);
    }
}
