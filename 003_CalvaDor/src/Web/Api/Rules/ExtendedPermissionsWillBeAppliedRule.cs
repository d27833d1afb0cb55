/*
 * Checks permissions before a server task is stored and records on the task which permissions are
 * needed to act on it and to view it. Tasks named "Health" are scoped to environments. These come
 * from the task's EnvironmentId argument and from the environments of the machines in its
 * MachineIds argument. All other tasks require an administrator and are tied to AdministerSystem.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using NuGet;
using Octopus.Client.Model;
using Octopus.Client.Model.BuiltInTasks.Health;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ExtendedPermissionsWillBeAppliedRule : PersistenceRule<Core.Model.ServerTasks.ServerTask, TaskResource>
    {
        public override string Description
        {
            get { return "Health check tasks require EnvironmentView and MachineEdit permissions in the environments being checked; all others require administrator permission."; }
        }

        /// <summary>
        /// Used only by GetEnvironmentId, and only when the task has machine IDs, to load those
        /// machines.
        /// </summary>
        public IRelationalTransaction Transaction { get; set; }
        protected override void AfterMapBeforeStore(Core.Model.ServerTasks.ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            if (model.Name == "Health")
            {
                var environmentIds = GetEnvironmentId(model);
                // If no environments were found, Any is false, so both checks reach NotAllowed.
                if (!environmentIds.Any(e => context.Principal.IsAuthorizedFor(Permission.EnvironmentView, e)))
                    context.Principal.NotAllowed(Permission.EnvironmentView, "You must have permission to view at least one of the environments that this machine belongs to.");

                if (!environmentIds.Any(e => context.Principal.IsAuthorizedFor(Permission.MachineEdit, e)))
                    context.Principal.NotAllowed(Permission.MachineEdit, "You must have permission to edit machines in at least one of the environments that this machine belongs to.");

                foreach (var environmentId in environmentIds)
                {
                    // Each environment gets EnvironmentView and MachineEdit as the first
                    // permission set and EnvironmentView and MachineView as the second.
                    model.SaveExtendedPermissions(null, environmentId, new[] { Permission.EnvironmentView, Permission.MachineEdit }, new[] { Permission.EnvironmentView, Permission.MachineView });
                }
            }
            else
            {
                // All other tasks require administrator permissions
                context.Principal.VerifyIsOctopusAdministrator();
                var permissions = new[] {Permission.AdministerSystem};
                // The same single permission is passed for both sets, with no environment scope.
                model.SaveExtendedPermissions(null, null, permissions, permissions);
            }
        }
        /// <summary>
        /// Returns an empty array when the task has no arguments or neither argument is present.
        /// </summary>
        private string[] GetEnvironmentId(Core.Model.ServerTasks.ServerTask model)
        {
            var environments = new ReferenceCollection();
            if (model.Arguments != null)
            {
                JToken environmentIdValue;
                model.Arguments.TryGetValue(Arguments.EnvironmentId, out environmentIdValue);
                if (environmentIdValue != null)
                {
                    environments.Add(environmentIdValue.Value<string>());
                }

                JToken machineIdsValue;
                model.Arguments.TryGetValue(Arguments.MachineIds, out machineIdsValue);
                if (machineIdsValue != null && machineIdsValue.HasValues)
                {
                    // Machines are loaded only when MachineIds has values; each loaded machine
                    // contributes all of its environment IDs.
                    var machines = Transaction.Load<Machine>(machineIdsValue.Values<string>());
                    environments.AddRange(machines.SelectMany(m => m.EnvironmentIds));
                }
            }

            return environments.ToArray();
        }
    }
}
