/*
 * Records the Kubernetes objects a deployment created for a user. The event carries the anonymized
 * project and deployment ids, the action type, and one counter per object kind.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class KubernetesObjectTypeAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public KubernetesObjectTypeAnalyticsEvent(
            UserId userId,
            DateTimeOffset time,
            ProjectId projectId,
            string id,
            string actionType,
            Dictionary<string, int> countersPerObjectType) : base("Kubernetes Objects Created", userId, time)
        {
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetAnonymizedEventProperty("Deployment Id", id);
            SetEventProperty("Action Type", actionType);

            // Each kind yields its own key. For example, {"Pod": 5} adds "Pod Counter" = "5", and
            // an empty dictionary adds nothing.
            foreach (var (objectKind, counter) in countersPerObjectType)
            {
                SetEventProperty($"{objectKind} Counter", counter.ToString());
            }
        }
    }
}
