/*
 * Holds event resources for display.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Events
{
    public class EventListModel
    {
        readonly List<EventResource> events;

        public EventListModel(List<EventResource> events)
        {
            // Keeps the caller's list itself, not a copy, so later changes to it show through
            // Events.
            this.events = events;
        }

        public List<EventResource> Events
        {
            get { return events; }
        }
    }
}
