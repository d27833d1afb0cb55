/*
 * Moves an active task into the cancelling state and records a cancel event with the current
 * principal's id, then saves through the shared document session.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class CancelTaskCommand
    {
        readonly IDocumentSession session;
        readonly IOctopusPrincipal principal;

        public CancelTaskCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(Task task)
        {
            // Only queued, starting or executing tasks become Cancelling. A task in any other
            // state keeps its state, but the cancel event below is still stored and saved.
            if (task.State == TaskState.Queued
                || task.State == TaskState.Executing
                || task.State == TaskState.Starting)
            {
                task.State = TaskState.Cancelling;
            }

            session.Store(new TaskCancelledEvent(task.Id, principal.Id));
            session.SaveChanges();
        }
    }
}
