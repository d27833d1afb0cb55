/*
 * Bundles an event with its user, scope and related deployment models for the API.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using System.Collections.Generic;
using Octopus.Portal.Application;
using Octopus.Portal.ViewModels.Dashboard;
using System.Linq;

namespace Octopus.Portal.Models
{
    public class EventResource : IResource
    {
        public EventScope Scope { get; set; }
        public UserResource User { get; set; }
        public Event EventDetails { get; set; }
        public IList<DeploymentReleaseModel> Deployments { get; set; }
        public LinkCollection Links { get; private set; }

        public static EventResource CreateFrom(Event eventDetails, UserResource user, IEnumerable<DeploymentReleaseModel> deployments, EventScope scope)
        {
            var model = new EventResource
            {
                User = user,
                EventDetails = eventDetails,
                Scope = scope,
                Deployments = deployments.ToList()
            };
            return model;
        }
    }
}
