/*
 * Cancels a task only while it is running or queued, and leaves other states untouched.
 * SaveChanges runs in every case, so it also flushes any other pending session changes.
 */
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Models.Deployments
{
    public class CancelTaskCommand
    {
        private readonly IDocumentSession session;

        public CancelTaskCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(Task task)
        {
            if (task.State == TaskState.Running || task.State == TaskState.Queued)
                task.State = TaskState.Canceled;
            session.SaveChanges();
        }
    }
}
