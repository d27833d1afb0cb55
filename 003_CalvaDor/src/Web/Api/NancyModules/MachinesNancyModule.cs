/*
 * Exposes the space-scoped API for machines, modelled as DeploymentTarget and
 * DeploymentTargetResource. It covers listing, paging, loading, connection status, task history,
 * discovery, and create, modify and delete. Create and Modify attach nearly the same chain of
 * rules, so a target saved either way passes the same normalisation and checks. Delete only
 * reconfigures communications and raises its event. The rule order differs between Post and Put,
 * so a change to one chain should be checked against the other.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Model.Machines.DeploymentTargets;
    using Octopus.Core.Resources;
    using CalvaDor.Web.Api.Actions;
    using CalvaDor.Web.Api.Rules;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Api;
    using CalvaDor.Web.Routes.Api;

    public class MachinesNancyModule : OctopusNancyModule
    {
        public MachinesNancyModule()
            : base(RouteScoping.Space)
        {
            // This route returns all targets at once, unlike the paged /machines route. Its rules
            // filter by requested IDs and by thumbprint, and the last rule refreshes Halibut's
            // trusted thumbprints while serving the list. These rules need explicit generic
            // arguments naming the ListAll descriptor and the resource and model types.
            Get["/machines/all"] =
                _ => this.ListAll<DeploymentTarget, DeploymentTargetResource>(nameof(DeploymentTargetResource.Name))
                    .WithDescription(
                        "Lists all of the deployment targets in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                    .WithRule<ListAllResponseDescriptor<DeploymentTarget, DeploymentTargetResource>>(
                        new FilterModelsByIdsRule())
                    .WithRule<ListAllResponseDescriptor<DeploymentTarget, DeploymentTargetResource>, DeploymentTargetResource, DeploymentTarget>(
                        new FilterByThumbprintRule<DeploymentTarget, DeploymentTargetResource>())
                    .WithRule<ListAllResponseDescriptor<DeploymentTarget, DeploymentTargetResource>, DeploymentTargetResource, DeploymentTarget>(
                        new RefreshHalibutTrustedThumbprintsRule<DeploymentTarget, DeploymentTargetResource>());

            // This is the only machine route marked IncludesDynamicContent.
            Get["/machines/{id}"] =
                _ => this.Load<DeploymentTarget, DeploymentTargetResource>()
                    .WithDescription("Gets a single machine by ID.")
                    .IncludesDynamicContent();

            // Reports connection status through a dedicated responder instead of returning the
            // stored record.
            Get["/machines/{id}/connection"] =
                _ => this.CustomAction<DeploymentTargetResource, DeploymentTargetConnectionStatusResponder>()
                    .WithDescription(
                        "Get the status of the network connection between the Calvador and a machine.");

            // Task history uses a fixed page size of 30 rather than the default page size used by
            // /machines.
            Get["/machines/{id}/tasks"] =
                _ => this.CustomQuery<DeploymentTargetResource, MachineTaskResponder>()
                    .WithDescription("Get the history of related tasks for a machine.")
                    .WithItemsPerPage(30)
                    .WithLinkTemplate((MachineRoutes r) => r.GetTasks);

            // The paged listing goes through ListDeploymentTargetResponder rather than the generic
            // Index helper, so its query handling lives in that responder.
            Get["/machines"] =
                _ => this.CustomQuery<DeploymentTargetResource, ListDeploymentTargetResponder>()
                    .WithDescription(
                        "Lists all of the registered machines in the supplied Octopus Deploy Space, from all environments. The results will be sorted alphabetically by name.")
                    .WithDefaultItemsPerPage()
                    .WithLinkTemplate((MachineRoutes r) => r.Index);

            // RunHealthCheckRule appears only on creation, and MachineAddedEventWillFire is
            // registered last. Here the HTTPS rule comes after ReconfigureCommunicationsRule,
            // while on Put it comes before.
            Post["/machines"] =
                _ => this.Create<DeploymentTarget, DeploymentTargetResource>()
                    .WithDescription("Creates a new machine.")
                    .WithRule(new EndpointMappingWillBeAppliedRule())
                    .WithRule(new AccountMustBeAccessibleRule())
                    .WithRule(new NormalizeMachineRoleRule())
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new TenantsFiltersAndTenantedDeploymentParticipationAgreeRule())
                    .WithRule(new RunHealthCheckRule())
                    .WithRule(new PassiveTentacleUriMustBeHttpsRule())
                    .WithRule(new AssignDefaultMachinePolicyToMachinesRule())
                    .WithRule(new MachineAddedEventWillFire());

            // Uses the same rules as Post except RunHealthCheckRule, and ends with the updated
            // event instead of the added event.
            Put["/machines/{id}"] =
                _ => this.Modify<DeploymentTarget, DeploymentTargetResource>()
                    .WithDescription("Modifies an existing machine.")
                    .WithRule(new EndpointMappingWillBeAppliedRule())
                    .WithRule(new AccountMustBeAccessibleRule())
                    .WithRule(new NormalizeMachineRoleRule())
                    .WithRule(new PassiveTentacleUriMustBeHttpsRule())
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new TenantsFiltersAndTenantedDeploymentParticipationAgreeRule())
                    .WithRule(new AssignDefaultMachinePolicyToMachinesRule())
                    .WithRule(new DeploymentTargetUpdatedEventWillFire());

            // Keeps ReconfigureCommunicationsRule so communications are reconfigured when a target
            // is removed, then fires the deleted event.
            Delete["/machines/{id}"] =
                _ => this.DeleteOnBackground<DeploymentTarget, DeploymentTargetResource>()
                    .WithDescription("Deletes an existing machine.")
                    .WithRule(new ReconfigureCommunicationsRule())
                    .WithRule(new MachineDeletedEventWillFire());

            // The literal "discover" segment is registered after "/machines/{id}". The request
            // must still reach this responder rather than being loaded as a machine ID.
            Get["/machines/discover"] =
                _ => this.CustomAction<DeploymentTargetResource, DiscoverDeploymentTargetResponder>()
                    .WithDescription("Interrogate a machine for communication details so that it may be added to the installation.");
        }
    }
}
