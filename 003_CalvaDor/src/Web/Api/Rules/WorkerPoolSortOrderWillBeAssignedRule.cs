/*
 * Before a worker pool is stored, a SortOrder of zero or less is replaced with the current number
 * of worker pools.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class WorkerPoolSortOrderWillBeAssignedRule : PersistenceRule<WorkerPool, WorkerPoolResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If the SortOrder property is 0, it will be automatically set to the highest number so that the pool appears at the end of the list.";

        protected override void AfterMapBeforeStore(WorkerPool model, WorkerPoolResource resource, ISpecialRuleContext context)
        {
            var pool = model;
            if (pool.SortOrder <= 0)
            {
                // For example, with 3 pools already stored, the pool gets SortOrder 3.
                pool.SortOrder = Transaction.Query<WorkerPool>().Count();
            }
        }
    }
}
