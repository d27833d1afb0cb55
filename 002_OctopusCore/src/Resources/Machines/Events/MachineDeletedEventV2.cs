/*
 * Has no properties; its JSON constructor lets any payload of this type load as an empty event.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
[Obsolete("This event is no longer used; we must retain it so that we can deserialize old events.")]
public class MachineDeletedEventV2 : IEvent
{
    [JsonConstructor]
    public MachineDeletedEventV2()
    {
    }
}
