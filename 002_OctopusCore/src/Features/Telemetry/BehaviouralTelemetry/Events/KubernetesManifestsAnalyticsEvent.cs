/*
 * Records the manifests a deployment stored for a user. The event carries the anonymized project
 * and deployment ids, the action type, and one property per object kind.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class KubernetesManifestsAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public KubernetesManifestsAnalyticsEvent(
            UserId userId,
            DateTimeOffset time,
            ProjectId projectId,
            string id,
            string actionType,
            Dictionary<string, int> manifestObjectCounts) : base("Kubernetes Manifests Stored", userId, time)
        {
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetAnonymizedEventProperty("Deployment Id", id);
            SetEventProperty("Action Type", actionType);

            // Each kind yields its own key. For example, {"Service": 2} adds "Service Manifest
            // Count" = "2", and an empty dictionary adds nothing.
            foreach (var (objectKind, counter) in manifestObjectCounts)
            {
                SetEventProperty($"{objectKind} Manifest Count", counter.ToString());
            }
        }
    }
}
