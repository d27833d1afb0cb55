/*
 * Root of all trigger actions. It holds the action type fixed at construction and requires each
 * subclass to supply DeepClone, usually through a chain of copy constructors ending here.
 */
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    [GenerateIDeepCloneable]
    public abstract partial class TriggerAction : IDeepCloneable<TriggerAction>
    {
        /// <summary>
        /// Excluded from JSON; each subclass constructor, including its JSON constructor, supplies
        /// the value.
        /// </summary>
        [JsonIgnore]
        public TriggerActionType ActionType { get; }

        protected TriggerAction(TriggerActionType actionType)
        {
            ActionType = actionType;
        }

        protected TriggerAction(TriggerAction source)
        {
            ActionType = source.ActionType;
        }

        public abstract TriggerAction DeepClone();
    }
}
