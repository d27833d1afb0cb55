/*
 * Retired event that carried a domain Machine. Its Obsolete error flag makes any code that
 * references it fail to compile, while the type itself remains.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
[Obsolete("This was a pseudo-event command. It's no longer in use.", error: true)]
public class MachineCommunicationsConfigurationChangedEvent : IEvent
{
    public MachineCommunicationsConfigurationChangedEvent(Machine machine)
    {
        Machine = machine;
    }

    [Required]
    public Machine Machine { get; }
}
