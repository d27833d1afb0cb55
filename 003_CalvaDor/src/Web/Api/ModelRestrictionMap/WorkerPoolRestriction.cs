/*
 * Scoped check for WorkerPool documents. The first slot needs no permission, and WorkerEdit is
 * needed for the other three.
 */
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class WorkerPoolRestriction : DocumentRestrictions<WorkerPool>
    {
        public WorkerPoolRestriction()
        {
            AddScopedRestriction(Permission.None, Permission.WorkerEdit, Permission.WorkerEdit, Permission.WorkerEdit);
        }
    }
}
