/*
 * Records that a user changed a machine's disabled state, sending only the anonymized machine and
 * space ids. The new state itself is not part of the event.
 */
using System;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class MachineIsDisabledChangedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public MachineIsDisabledChangedAnalyticsEvent(
            UserId userId,
            MachineId machineId,
            SpaceId spaceId,
            DateTimeOffset time
        ) : base("Machine IsDisabled Changed", userId, time)
        {
            SetAnonymizedEventProperty("Machine Id", machineId.Value);
            SetAnonymizedEventProperty("Space Id", spaceId.Value);
        }
    }
}
