/*
 * An immutable event recording that a machine was disabled or enabled, and by which user, in which
 * space.
 */
#nullable enable
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Machines.MessageContracts
{
    [MessageContract]
    public class MachineIsDisabledChangedEvent : IEvent
    {
        public MachineIsDisabledChangedEvent(MachineId machineId, bool isDisabled, UserId performedBy, SpaceId spaceId)
        {
            MachineId = machineId;
            IsDisabled = isDisabled;
            PerformedBy = performedBy;
            SpaceId = spaceId;
        }

        /// <summary>
        /// The properties are get-only, so values are fixed at construction and cannot be changed
        /// by later handlers.
        /// </summary>
        public MachineId MachineId { get; }
        public bool IsDisabled { get; }
        public SpaceId SpaceId { get; }
        public UserId PerformedBy { get; }
    }
}
