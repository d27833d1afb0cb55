/*
 * Sets the permissions recorded on a server task as it is queued, after the resource is mapped and
 * before the task is stored. Health-check tasks with resolvable environments need EnvironmentView
 * and MachineEdit in at least one of those environments and get per-environment extended
 * permissions. Every other task, including a health check whose arguments yield no environment,
 * needs an administrator and is stamped with AdministerSystem. Environment ids come from the
 * task's arguments: a direct environment id plus the environments of any listed machines, loaded
 * through the injected Transaction.
 */
using System.Linq;
using Nevermore;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskExtendedPermissionsWillBeAppliedRule : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description => "Health check tasks require EnvironmentView and MachineEdit permissions in the environments being checked; all others require administrator permission.";

        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            if (model.Name == "Health")
            {
                var environmentIds = GetEnvironmentId(model);

                if (environmentIds.Any())
                {
                    VerifyAuthorizedForEnvironments(environmentIds, model, context);
                    return;
                }
            }

            context.Principal.VerifyIsOctopusAdministrator();
            var adminPermission = new[] { Permission.AdministerSystem };
            // Null replaces the three scope strings that the Health branch passes, and
            // AdministerSystem fills both permission arrays.
            model.SaveExtendedPermissions(null, null, null, adminPermission, adminPermission);
        }

        static void VerifyAuthorizedForEnvironments(string[] environmentIds, ServerTask model, ISpecialRuleContext context)
        {
            // Must be able to see an environment the target is in
            if (!environmentIds.Any(e => context.Principal.IsAuthorizedFor(Permission.EnvironmentView, e)))
            {
                context.Principal.NotAllowed(Permission.EnvironmentView,
                    "You must have permission to view at least one of the environments that this machine belongs to.");
            }

            // Perform any update-ish operations require the user to be able to edit the machine in that environment
            if (!environmentIds.Any(e => context.Principal.IsAuthorizedFor(Permission.MachineEdit, e, "tenants-*")))
            {
                context.Principal.NotAllowed(Permission.MachineEdit,
                    "You must have permission to edit machines in at least one of the environments that this machine belongs to.");
            }

            // Update the task with permissions for the environment so later steps can be executed
            foreach (var environmentId in environmentIds)
            {
                model.SaveExtendedPermissions("projects-*",
                    environmentId,
                    "tenants-*",
                    new[] {Permission.EnvironmentView, Permission.MachineEdit},
                    new[] {Permission.EnvironmentView, Permission.MachineView});
            }
        }

        /// <summary>
        /// Returns an empty array when Arguments is null or holds neither key, which sends the task
        /// down the administrator path.
        /// </summary>
        string[] GetEnvironmentId(ServerTask model)
        {
            var environmentIds = new ReferenceCollection();
            if (model.Arguments != null)
            {
                JToken environmentIdToken;
                model.Arguments.TryGetValue(BuiltInTasks.Health.Arguments.EnvironmentId, out environmentIdToken);
                if (environmentIdToken != null)
                    environmentIds.Add(environmentIdToken.Value<string>());

                JToken machineIdsToken;
                model.Arguments.TryGetValue(BuiltInTasks.Health.Arguments.MachineIds, out machineIdsToken);
                if (machineIdsToken != null && machineIdsToken.HasValues)
                {
                    // For MachineIds [m1, m2], with m1 in env-1 and m2 in env-2, both machines are
                    // loaded in one call and env-1 and env-2 are added.
                    var machines = Transaction.Load<Machine>(machineIdsToken.Values<string>());
                    environmentIds.AddRange(machines.SelectMany(m => m.EnvironmentIds));
                }
            }

            return environmentIds.ToArray();
        }
    }
}
