/*
 * Registers the space-scoped HTTP routes for worker machines: listing, loading, connection status,
 * paged index, create, modify, background delete and discovery. Routes follow the same fluent
 * pattern as the worker pool module: a helper chooses the handler, and the rules chained after it
 * shape the request. Create, modify and delete each carry ReconfigureCommunicationsRule. Each of
 * them ends with a rule that names its own event.
 */
using System;
using System.IO;
using Nancy;
using Octopus.Core.Features;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class WorkersNancyModule : OctopusNancyModule
    {
        public WorkersNancyModule() : base(RouteScoping.Space)
        {
            // This list is unpaged and sorted by Name; unlike the index route, it carries the id,
            // thumbprint and trusted thumbprint rules.
            Get["/workers/all"] =
                _ =>
                    this.ListAll<Worker, WorkerResource>(nameof(Worker.Name))
                    .WithRule(new FilterModelsByIdsRule())
                    .WithRule(new FilterByThumbprintRule<Worker, WorkerResource>())
                    .WithRule(new RefreshHalibutTrustedThumbprintsRule<Worker, WorkerResource>())
                    .WithDescription(
                        "Lists all of the workers in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.");

            // In this module, only the single-worker load is marked IncludesDynamicContent.
            Get["/workers/{id}"] =
                _ =>
                    this.Load<Worker, WorkerResource>()
                    .WithDescription(
                        "Gets a single worker machine by ID.")
                    .IncludesDynamicContent();

            // Uses CustomAction with WorkerConnectionStatusResponder instead of Load, though it
            // shares the {id} pattern.
            Get["/workers/{id}/connection"] =
                _ =>
                    this.CustomAction<WorkerResource, Actions.WorkerConnectionStatusResponder>()
                    .WithDescription("Get the status of the network connection between the Calvador and a worker.");

            // Paging uses WithDefaultItemsPerPage, unlike the fixed 20 used for a pool's workers.
            Get["/workers"] =
                _ =>
                    this.CustomQuery<WorkerResource, Actions.ListWorkerResponder>()
                    .WithDefaultItemsPerPage()
                    .WithDescription(
                        "Lists all of the registered worker machines in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                    .WithLinkTemplate(r => r.Index);

            // Create carries nine rules, and the licence limit check, RunHealthCheckRule and
            // MachineAddedEventWillFire appear only on this route.
            Post["/workers"] =
                _ =>
                    this.Create<Worker, WorkerResource>()
                    .WithDescription(
                        "Creates a new worker.")
                    .WithRule(new CannotAddMoreWorkersThanAllowedByCurrentLicense())
                    .WithRule(new WorkersMustBeTentaclesOrSshRule())
                    .WithRule(new EndpointMappingWillBeAppliedRule())
                    .WithRule(new AccountMustBeAccessibleGloballyRule())
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new RunHealthCheckRule())
                    .WithRule(new PassiveTentacleUriMustBeHttpsRule())
                    .WithRule(new AssignDefaultMachinePolicyToMachinesRule())
                    .WithRule(new MachineAddedEventWillFire());

            // Modify repeats the create rules except for the licence check, the health check and
            // the added event, and it ends with WorkerUpdatedEventWillFire.
            // PassiveTentacleUriMustBeHttpsRule and ReconfigureCommunicationsRule sit here in the
            // reverse of their create order.
            Put["/workers/{id}"] =
                _ =>
                    this.Modify<Worker, WorkerResource>()
                    .WithDescription(
                        "Modifies an existing worker machine.")
                    .WithRule(new WorkersMustBeTentaclesOrSshRule())
                    .WithRule(new EndpointMappingWillBeAppliedRule())
                    .WithRule(new AccountMustBeAccessibleGloballyRule())
                    .WithRule(new PassiveTentacleUriMustBeHttpsRule())
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new AssignDefaultMachinePolicyToMachinesRule())
                    .WithRule(new WorkerUpdatedEventWillFire());

            // Delete goes through DeleteOnBackground and keeps ReconfigureCommunicationsRule,
            // followed by MachineDeletedEventWillFire.
            Delete["/workers/{id}"] =
                _ =>
                    this.DeleteOnBackground<Worker, WorkerResource>()
                    .WithDescription(
                        "Deletes an existing worker machine.")
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new MachineDeletedEventWillFire());

            // A GET custom action that, per its description, inspects a machine before it is
            // added; in Nancy's route matching the literal discover segment outranks {id}.
            Get["/workers/discover"] =
                _ =>
                    this.CustomAction<WorkerResource, Actions.DiscoverWorkerResponder>()
                    .WithDescription(
                        "Interrogate a machine for communication details so that it may be added to the installation.");
        }
    }
}
