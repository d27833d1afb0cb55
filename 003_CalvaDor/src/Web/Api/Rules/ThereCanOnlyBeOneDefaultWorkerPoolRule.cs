/*
 * When a worker pool flagged as default is about to be stored, sets IsDefault to false on each
 * other pool that currently has it. The updates go into the same injected transaction as the pool
 * being saved.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ThereCanOnlyBeOneDefaultWorkerPoolRule : PersistenceRule<WorkerPool, Core.Resources.WorkerPoolResource>
    {
        public override string Description => "Only one default pool is allowed";
        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(WorkerPool model, Core.Resources.WorkerPoolResource resource, ISpecialRuleContext context)
        {
            if (!model.IsDefault)
            {
                return;
            }

            var currentDefaults = Transaction.Query<WorkerPool>().Where(p => p.IsDefault).ToList();

            // Filtering by Id keeps a re-saved default pool from demoting itself.
            var oldDefaults = currentDefaults.Where(p => p.Id != model.Id).ToList();

            foreach (var defaultWorkerPool in oldDefaults)
            {
                defaultWorkerPool.IsDefault = false;
                Transaction.Update(defaultWorkerPool);
            }
        }
    }
}
