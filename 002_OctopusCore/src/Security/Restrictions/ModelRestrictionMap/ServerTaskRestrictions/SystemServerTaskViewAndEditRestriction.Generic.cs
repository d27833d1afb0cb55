/*
 * Applies permission rules to server tasks in the system partition. Viewing requires TaskView,
 * editing requires TaskEdit, and creating and deleting are unrestricted. An update that moves a
 * task into Cancelling or Canceled is judged as a cancellation instead: it needs TaskCancel, and
 * ConfigureLetsEncrypt tasks also need AdministerSystem.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;

public class SystemServerTaskViewAndEditRestriction<TServerTask> : SystemPartitionConventionBasedRestriction<TServerTask, string>
    where TServerTask : ServerTask
{
    readonly UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider;

    public SystemServerTaskViewAndEditRestriction(UnmodifiedDataProvider<ServerTask, string> unmodifiedDataProvider)
    {
        this.unmodifiedDataProvider = unmodifiedDataProvider;
        ConfigurePermissions(conventions => conventions.View(Permission.TaskView)
            .Edit(Permission.TaskEdit)
            .CreateIsUnrestricted()
            .DeleteIsUnrestricted());
    }

    public override RestrictionResult CanUpdate(TServerTask model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        // The stored copy is loaded so that a state change can be detected against what is
        // persisted, not against the incoming model.
        var unmodified = unmodifiedDataProvider.GetUnmodifiedDataFor(model, queryExecutor);
        var stateChanged = model.State != unmodified.State;
        // A cancelling update skips base.CanUpdate, so TaskEdit is not required for it; any other
        // update, including one that leaves the state unchanged, falls through to the TaskEdit
        // rule.
        if (stateChanged &&
            (model.State == ServerTaskState.Cancelling || model.State == ServerTaskState.Canceled))
            return CanCancelTask(model, principal);

        return base.CanUpdate(model, principal, queryExecutor);
    }

    RestrictionResult CanCancelTask(ServerTask model, ISystemPartitionPrincipal principal)
    {
        if (model.Name == ServerTaskType.ConfigureLetsEncrypt)
            return CanCancelConfigureLetsEncryptTask(principal);
        return principal.HasPermission(Permission.TaskCancel);
    }

    static RestrictionResult CanCancelConfigureLetsEncryptTask(ISystemPartitionPrincipal principal)
    {
        return principal.HasPermission(Permission.TaskCancel)
            .And(principal.HasPermission(Permission.AdministerSystem));
    }
}
