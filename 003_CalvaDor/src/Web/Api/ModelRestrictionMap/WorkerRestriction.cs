/*
 * Scoped check for Worker documents. WorkerView is needed for the first slot, and WorkerEdit for
 * the other three.
 */
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class WorkerRestriction : DocumentRestrictions<Worker>
    {
        public WorkerRestriction()
        {
            AddScopedRestriction(Permission.WorkerView, Permission.WorkerEdit, Permission.WorkerEdit, Permission.WorkerEdit);
        }
    }
}
