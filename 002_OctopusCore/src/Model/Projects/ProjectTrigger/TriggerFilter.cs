/*
 * Root of all trigger filters. It holds the filter type fixed at construction and requires each
 * subclass to supply DeepClone through a chain of copy constructors.
 */
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public abstract partial class TriggerFilter : IDeepCloneable<TriggerFilter>
    {
        /// <summary>
        /// Excluded from JSON; each subclass constructor, including its JSON constructor, supplies
        /// the value.
        /// </summary>
        [JsonIgnore]
        public TriggerFilterType FilterType { get; }

        protected TriggerFilter(TriggerFilterType filterType)
        {
            FilterType = filterType;
        }

        protected TriggerFilter(TriggerFilter source)
        {
            FilterType = source.FilterType;
        }

        public abstract TriggerFilter DeepClone();
    }
}
