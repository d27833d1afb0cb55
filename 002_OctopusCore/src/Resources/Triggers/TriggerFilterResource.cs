/*
 * Abstract base for trigger filters; each subclass reports its fixed filter type.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Triggers
{
    [MessageContract]
    public abstract class TriggerFilterResource : Resource
    {
        public abstract TriggerFilterType FilterType { get; }
    }
}
