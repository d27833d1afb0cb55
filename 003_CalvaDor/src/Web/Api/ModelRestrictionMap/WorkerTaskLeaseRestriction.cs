/*
 * Only system configurators may act on WorkerTaskLease documents; this is the single restriction
 * registered for the type.
 */
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class WorkerTaskLeaseRestriction : DocumentRestrictions<WorkerTaskLease>
    {
        public WorkerTaskLeaseRestriction()
        {
            Add<SystemConfiguratorsOnlyRestriction<WorkerTaskLease>>();
        }
    }
}
