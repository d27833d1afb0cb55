/*
 * Abstract base for trigger actions; each subclass reports its fixed action type.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Triggers
{
    [MessageContract]
    public abstract class TriggerActionResource : Resource
    {
        public abstract TriggerActionType ActionType { get; }
    }
}
