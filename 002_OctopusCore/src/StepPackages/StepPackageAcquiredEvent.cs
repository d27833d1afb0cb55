/*
 * A data-free event that signals acquisition and triggers re-registration of step packages.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.StepPackages
{
    [MessageContract]
    public class StepPackageAcquiredEvent : IEvent
    {
    }
}
