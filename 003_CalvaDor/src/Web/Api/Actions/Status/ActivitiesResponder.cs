/*
 * Builds a status snapshot of every actor in the activity space and sorts the actors into three
 * groups for the API. Each actor is first described as a resource that lists its still-waiting
 * supervisees. Names in WellKnown become system services, and actors supervised by a well-known
 * actor or by one in another space become orchestrated. The rest are tried against their
 * supervisor or, failing that, against an activity awaiting the message they are handling. A match
 * replaces that parent's placeholder entry with the actor's full resource; only actors with no
 * match are reported as orphaned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Util;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Hosting;
using Pipefish.Supervision;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class ActivitiesResponder : CustomActionResponder<ActivitiesResponder>
    {
        readonly ActivitySpace activitySpace;
        /// <summary>
        /// Actor names treated as system services; lookups ignore case, so "clock" matches "Clock".
        /// </summary>
        static readonly HashSet<string> WellKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Anonymous",
            "Clock",
            "Dispatcher",
            "Undeliverable",
            "Octopus.Logger",
            "Octopus.SquidFinder",
            "Octopus.LifecycleEvaluator",
            "Octopus.DeploymentMutex",
            "Octopus.RepositoryCleaner"
        };

        public ActivitiesResponder(ActivitySpace activitySpace)
        {
            this.activitySpace = activitySpace;
        }

        protected override Response Execute()
        {
            var descriptions = activitySpace.GetActorDescriptions();
            // Keyed by actor id so supervisors can be found by id; two descriptions with the same
            // id would make ToDictionary throw.
            var activityDescriptions = descriptions.Select(DescribeActivity)
                .ToDictionary(a => a.Actor.Id);

            var wellKnownActivities = activityDescriptions.Values.Where(a => WellKnown.Contains(a.Actor.Id.Name)).ToList();
            // A lazy query over the dictionary, evaluated again each time it is used below.
            var nonWellKnownActivities = activityDescriptions.Values.Except(wellKnownActivities);

            // Actors whose supervisor is a well-known service or lives outside this space have no
            // parent here to nest under, so they are listed as orchestrated roots.
            var orchestratedActivities = nonWellKnownActivities
                .Where(a => a.SupervisionState != null && (WellKnown.Contains(a.SupervisionState.Supervisor.Name)
                    || a.SupervisionState.Supervisor.Space != activitySpace.Name))
                .ToDictionary(a => a.Actor.Id);

            var unknowns = new List<ServerActivityDescriptor>();
            foreach (var unknown in nonWellKnownActivities.Except(orchestratedActivities.Values))
            {
                ServerActivityDescriptor supervisor;
                if (unknown.SupervisionState != null)
                {
                    // Nesting under the supervisor is possible only when that supervisor was also
                    // described in this space.
                    if (activityDescriptions.TryGetValue(unknown.SupervisionState.Supervisor, out supervisor))
                    {
                        if (UpdateSupervisee(supervisor, unknown))
                            continue;
                    }
                }
                else if (unknown.Actor.CurrentlyReceiving != null)
                {
                    // Find the activity that might be waiting for a response to its Ask.
                    var requestor = activityDescriptions.Values.SingleOrDefault(a => a.SupervisionState != null && a.SupervisionState.Supervisees != null
                        && a.SupervisionState.Supervisees.ContainsKey(unknown.Actor.CurrentlyReceiving.Id));

                    // The lookup above uses SingleOrDefault, so it throws if more than one
                    // activity lists that message id among its supervisees; finding none leaves
                    // the actor orphaned.
                    if (requestor != null)
                    {
                        if (UpdateSupervisee(requestor, unknown))
                            continue;
                    }
                }

                // Reached when no parent was found or the parent had no placeholder entry for this
                // actor.
                unknowns.Add(unknown);
            }

            var response = new ServerActivitiesResource
            {
                Id = "serveractivitiessummary-calvador",
                OrchestratedActivities = orchestratedActivities.Select(o => o.Value.Resource).ToArray(),
                SystemServices = wellKnownActivities.Select(s => s.Resource).ToArray(),
                OrphanedActivities = unknowns.Select(o => o.Resource).ToArray()
            };

            return Response.AsOctopusJson(response, HttpStatusCode.OK);
        }

        /// <summary>
        /// Looks for the placeholder DescribeActivity put in the supervisor's list. It matches
        /// either the supervisee's actor id or "Pending for " plus its initiating message id in the
        /// 32-digit "N" format, then swaps in the supervisee's full resource. Returns false when
        /// nothing matches; more than one match makes SingleOrDefault throw.
        /// </summary>
        bool UpdateSupervisee(ServerActivityDescriptor supervisor, ServerActivityDescriptor supervisee)
        {
            if (supervisor == null) throw new ArgumentNullException("supervisor");
            if (supervisee == null) throw new ArgumentNullException("supervisee");

            var oldSupervisee = supervisor.Resource.SupervisedActivities.SingleOrDefault(p => 
                (supervisee.Actor != null && p.Description == supervisee.Actor.Id.Value)
                || (supervisee.SupervisionState != null && p.Description == "Pending for " + supervisee.SupervisionState.InitiatingMessageId.ToString("N")));

            if (oldSupervisee == null)
                return false;

            supervisor.Resource.SupervisedActivities.Remove(oldSupervisee);
            supervisor.Resource.SupervisedActivities.Add(supervisee.Resource);

            return true;
        }

        ServerActivityDescriptor DescribeActivity(ActorDescription actorDescription)
        {
            SupervisionState supervisionState = null;
            if (actorDescription.PersistentStateSnapshot != null)
            {
                object state;
                // Supervision state is kept in the persisted snapshot under the full name of the
                // Supervised type; a missing key or a value of another type leaves it null.
                actorDescription.PersistentStateSnapshot.TryGetValue(typeof(Supervised).FullName, out state);
                supervisionState = state as SupervisionState;
            }

            string currentOperation = null;
            if (supervisionState != null && supervisionState.CurrentOperation != null)
            {
                // Appending to null yields just the formatted text; an operation named Deploy
                // gives "In operation 'Deploy'".
                currentOperation += string.Format("In operation '{0}'", supervisionState.CurrentOperation);
            }

            string currentlyReceiving = null;
            if (actorDescription.CurrentlyReceiving != null)
            {
                currentlyReceiving = actorDescription.CurrentlyReceiving.MessageType;
            }

            // Characters are rewritten into words, so actor id "a@b+c" becomes
            // "serveractivities-a-at-b-plus-c".
            var id = "serveractivities-" + actorDescription.Id.Value.Replace("@", "-at-").Replace("+", "-plus-");
            var supervisees = new List<ServerActivityResource>();
            if (supervisionState != null && supervisionState.Supervisees != null)
            {
                // Only supervisees still Waiting are listed. One without an actor id yet gets a
                // null Id and a "Pending for <key>" description, which UpdateSupervisee later
                // matches; Location is set only for actors in another space.
                var alive = supervisionState.Supervisees.Where(s => s.Value.CompletionStatus == Pipefish.Messages.Supervision.CompletionStatus.Waiting);
                supervisees = alive.Select(s => new ServerActivityResource
                {
                    Id = s.Value.ActorId.HasValue ? s.Value.ActorId.Value : null,
                    Description = s.Value.ActorId.HasValue ? s.Value.ActorId.Value : "Pending for " + s.Key.ToString("N"),
                    Location = (s.Value.ActorId.HasValue && s.Value.ActorId.Space != activitySpace.Name) ? s.Value.ActorId.Space : null
                })
                .ToList();
            }

            // The Raw link is resolved from the derived id, so it addresses this actor's raw
            // activity route.
            var monitor = new ServerActivityResource
            {
                Id = id,
                ActorName = actorDescription.Id.Name,
                CurrentOperation = currentOperation,
                CurrentlyReceiving = currentlyReceiving,
                CurrentlyReceivingSinceUtc = actorDescription.CurrentlyReceivingSinceUtc,
                Description = actorDescription.ImplementationType.DisplayName(),
                InputQueueCount = actorDescription.InputQueue.Count,
                SupervisedActivities = supervisees,
                Links =
                {
                    {"Raw", UrlTemplate.Resolve(WebRoutes.Api.ServerStatus.RawActivity, new { activityId = id })}
                }
            };

            return new ServerActivityDescriptor(actorDescription, monitor, supervisionState);
        }
    }
}
