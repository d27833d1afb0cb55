/*
 * Checks system-level server tasks: viewing needs TaskView and editing needs TaskEdit, while
 * creating and deleting are left unrestricted. Each update is compared with the stored copy from
 * UnmodifiedDataProvider. A change of state into Cancelling or Canceled counts as a cancel and
 * needs TaskCancel instead of TaskEdit; a task named "ConfigureLetsEncrypt" also needs
 * AdministerSystem.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public class SystemServerTaskViewAndEditRestriction : SystemPartitionConventionBasedRestriction<ServerTask, string>
    {
        readonly UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider;

        public SystemServerTaskViewAndEditRestriction(UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider)
        {
            this.unmodifiedDataProvider = unmodifiedDataProvider;
            // The conventions are set in the constructor so that the inherited checks, including
            // the base CanUpdate reached at the end of the override, apply them.
            ConfigurePermissions(conventions => conventions.View(Permission.TaskView)
                .Edit(Permission.TaskEdit)
                .CreateIsUnrestricted()
                .DeleteIsUnrestricted());
        }

        public override RestrictionResult CanUpdate(ServerTask model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var unmodifiedTask = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);

            // Both conditions are needed: a task already Cancelling that is saved again keeps its
            // state and takes the normal TaskEdit path. Any other state moving to Cancelling, or
            // Cancelling moving to Canceled, takes the cancel path, and moves to any other state
            // use TaskEdit.
            if (model.State != unmodifiedTask.State && model.State is ServerTaskState.Cancelling or ServerTaskState.Canceled)
            {
                // On this path TaskEdit is not checked at all; the cancel rules replace it.
                return CanCancelTask(model, principal);
            }

            return base.CanUpdate(model, principal, queryExecutor);
        }

        RestrictionResult CanCancelTask(ServerTask model, ISystemPartitionPrincipal principal)
        {
            if (model.Name == "ConfigureLetsEncrypt")
                return CanCancelConfigureLetsEncryptTask(principal);

            return principal.HasPermission(Permission.TaskCancel);
        }

        static RestrictionResult CanCancelConfigureLetsEncryptTask(ISystemPartitionPrincipal principal)
        {
            // Both TaskCancel and AdministerSystem must be granted; TaskCancel alone is not enough
            // for this task name.
            return principal.HasPermission(Permission.TaskCancel).And(principal.HasPermission(Permission.AdministerSystem));
        }
    }
}
