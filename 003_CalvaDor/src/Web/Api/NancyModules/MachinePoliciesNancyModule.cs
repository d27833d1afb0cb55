/*
 * Registers the machine policy endpoints for a space. There are paged child listings of the
 * deployment targets and workers assigned to a policy, an unpaged list, a template of defaults, a
 * load by ID, a searchable index, and create, modify and delete. The two child routes are built
 * the same way and differ only in child type and link template. Default-policy rules guard writes:
 * creation checks one rule and modification checks two. Deletion goes through a custom action
 * instead of a generic handler.
 */
using Nevermore;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class MachinePoliciesNancyModule : OctopusNancyModule
    {
        public MachinePoliciesNancyModule() : base(RouteScoping.Space)
        {
            Get["/machinepolicies/{id}/machines"] = () =>
                ChildIndex<MachinePolicy, DeploymentTarget, MachinePolicyResource, DeploymentTargetResource>("Name")
                    .WithDescription("Lists all of the machines that belong to the given machine policy.")
                    .WithFilter((MachinePolicy parent, IQueryBuilder<DeploymentTarget> q) => q.Where("[MachinePolicyId] = @machinePolicyId")
                        .Parameter("machinePolicyId", parent.Id))
                    .WithItemsPerPage(10)
                    .WithLinkTemplate<ChildIndexResponseDescriptor<MachinePolicy, DeploymentTarget, MachinePolicyResource, DeploymentTargetResource>, MachinePolicyRoutes>(r => r.Machines);

            Get["/machinepolicies/{id}/workers"] = () =>
                ChildIndex<MachinePolicy, Worker, MachinePolicyResource, WorkerResource>("Name")
                    .WithDescription("Lists all of the workers that belong to the given machine policy.")
                    .WithFilter((MachinePolicy parent, IQueryBuilder<Worker> q) => q.Where("[MachinePolicyId] = @machinePolicyId")
                        .Parameter("machinePolicyId", parent.Id))
                    .WithItemsPerPage(10)
                    .WithLinkTemplate<ChildIndexResponseDescriptor<MachinePolicy, Worker, MachinePolicyResource, WorkerResource>, MachinePolicyRoutes>(r => r.Workers);

            Get["/machinepolicies/all"] =
                () => ListAll<MachinePolicy, MachinePolicyResource>("Name")
                    .WithDescription("Lists all the machine policies in the supplied Octopus Deploy Space.");

            Get["/machinepolicies/template"] = () => CustomAction<MachinePolicyResource, MachinePolicyTemplateAction>()
                .WithDescription("Gets a template for a new Machine Policy, which includes any defaults.");

            Get["/machinepolicies/{id}"] = () => Load<MachinePolicy, MachinePolicyResource>()
                .WithDescription("Gets a single machine policy by ID.");

            Get["/machinepolicies"] = () => Index<MachinePolicy, MachinePolicyResource>("Name")
                .WithDescription("Lists all of the machine policies in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithItemsPerPage(30)
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<MachinePolicy, MachinePolicyResource>, Routes.Api.MachinePolicyRoutes>(r => r.Index);

            Post["/machinepolicies"] = () => Create<MachinePolicy, MachinePolicyResource>()
                .WithDescription("Creates a new machine policy.")
                .WithRule(new ThereCanOnlyBeOneDefaultMachinePolicyRule());

            Put["/machinepolicies/{id}"] = () => Modify<MachinePolicy, MachinePolicyResource>()
                .WithDescription("Modifies an existing machine policy.")
                .WithRule(new ADefaultMachinePolicyMustExist())
                .WithRule(new ThereCanOnlyBeOneDefaultMachinePolicyRule());

            // Deletion is a custom action rather than a generic delete, and this route attaches no
            // rules.
            Delete["/machinepolicies/{id}"] = () => CustomAction<MachinePolicyResource, MachinePolicyDeleteAction>()
                .WithDescription("Deletes an existing machine policy.");
        }
    }
}
