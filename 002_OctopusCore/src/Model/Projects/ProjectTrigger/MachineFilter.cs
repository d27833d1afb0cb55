/*
 * Defines a trigger filter that limits matching to environment ids and roles, plus the event
 * groups and categories it reacts to. The public constructor goes through
 * ChangeEventGroupsAndCategories, which requires at least one group or category. The parameterless
 * JSON constructor skips that check, so both sets stay null until something assigns them.
 * DeepClone uses the copy constructor: it shares the immutable sets and rebuilds both reference
 * collections.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class MachineFilter : TriggerFilter
    {
        /// <summary>
        /// Starts empty.
        /// </summary>
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new ReferenceCollection<DeploymentEnvironmentId>();
        
        /// <summary>
        /// Starts empty.
        /// </summary>
        public ReferenceCollection Roles { get; set; } = new ReferenceCollection();

        [JsonConstructor]
        protected MachineFilter() : base(TriggerFilterType.MachineFilter) { }
        
        public MachineFilter(IEnumerable<EventGroup> eventGroups, IEnumerable<EventCategory> eventCategories) : base(TriggerFilterType.MachineFilter)
        {
            ChangeEventGroupsAndCategories(eventGroups, eventCategories);
        }
        
        MachineFilter(MachineFilter source) : base(source)
        {
            // The immutable sets can be shared as they are, because the only way to change them is
            // to replace them through ChangeEventGroupsAndCategories.
            EventGroups = source.EventGroups;
            EventCategories = source.EventCategories;
            
            // Rebuilt entry by entry, so adding to or removing from the clone's collection doesn't
            // touch the source's.
            var environmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
            foreach (var environmentId in source.EnvironmentIds)
            {
                environmentIds.Add(environmentId);
            }

            EnvironmentIds = environmentIds;
            
            // Same per-entry rebuild as the environment ids, for the roles.
            var roles = new ReferenceCollection();
            foreach (var role in source.Roles)
            {
                roles.Add(role);
            }

            Roles = roles;
        }
        
        public void ChangeEventGroupsAndCategories(IEnumerable<EventGroup> eventGroups, IEnumerable<EventCategory> eventCategories)
        {
            // Each sequence is enumerated once here and reused for both the empty check and the
            // set.
            var eventGroupsArray = eventGroups.ToArray();
            var eventCategoriesArray = eventCategories.ToArray();
            
            // Only the case where both are empty is rejected. For example, one group with zero
            // categories passes and leaves EventCategories as an empty set.
            if (eventGroupsArray.Length == 0 && eventCategoriesArray.Length == 0)
                throw new DomainException("The trigger must have an event that it applies to.");
            
            // ImmutableHashSet.Create removes duplicates, so the same group listed twice is stored
            // once.
            EventGroups = ImmutableHashSet.Create(eventGroupsArray);
            EventCategories = ImmutableHashSet.Create(eventCategoriesArray);
        }

        public ImmutableHashSet<EventGroup> EventGroups { get; private set; }
        public ImmutableHashSet<EventCategory> EventCategories { get; private set; }

        public override MachineFilter DeepClone()
        {
            return new MachineFilter(this);
        }
    }
}
