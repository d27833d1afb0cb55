/*
 * Holds ten string lists, one for each dimension an event can be matched on. Each list starts
 * empty rather than null, so callers can add to it straight away. DeepClone copies every list into
 * a new one, so changing a list on the clone leaves the original's lists unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Subscriptions
{
    /// <summary>
    /// Which events a subscription hears about, by the ids and names they relate to. An empty list
    /// leaves that dimension unfiltered.
    /// </summary>
    public class EventNotificationSubscriptionFilter : IDeepCloneable<EventNotificationSubscriptionFilter>
    {
        public List<string> Users { get; set; } = new();
        public List<string> Projects { get; set; } = new();
        public List<string> ProjectGroups { get; set; } = new();
        public List<string> Environments { get; set; } = new();
        public List<string> EventGroups { get; set; } = new();
        public List<string> EventCategories { get; set; } = new();
        public List<string> EventAgents { get; set; } = new();
        public List<string> Tenants { get; set; } = new();
        public List<string> Tags { get; set; } = new();
        public List<string> DocumentTypes { get; set; } = new();

        /// <summary>
        /// Each ToList builds a new list from the current contents, so the clone shares no list
        /// with the original. A list that a caller has set to null makes ToList throw
        /// ArgumentNullException.
        /// </summary>
        public EventNotificationSubscriptionFilter DeepClone() => new()
        {
            Users = Users.ToList(),
            Projects = Projects.ToList(),
            ProjectGroups = ProjectGroups.ToList(),
            Environments = Environments.ToList(),
            EventGroups = EventGroups.ToList(),
            EventCategories = EventCategories.ToList(),
            EventAgents = EventAgents.ToList(),
            Tenants = Tenants.ToList(),
            Tags = Tags.ToList(),
            DocumentTypes = DocumentTypes.ToList()
        };
    }
}
