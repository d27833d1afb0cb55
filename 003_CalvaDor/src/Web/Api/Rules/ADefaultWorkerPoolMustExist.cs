/*
 * Keeps a default worker pool in place: before mapping, a save that would switch off IsDefault on
 * the pool currently stored as default gets a bad-request veto on the rule context.
 */
using Nevermore;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ADefaultWorkerPoolMustExist : PersistenceRule<WorkerPool, WorkerPoolResource>
    {
        public override string Description => "Customers on the old licencing model can't add worker pools";

        public IRelationalTransaction Transaction { get; set; }

        protected override void BeforeMap(WorkerPool model, WorkerPoolResource resource, ISpecialRuleContext context)
        {
            // A null model passes, and so does any pool that is not currently the default.
            if (model != null && model.IsDefault && !resource.IsDefault)
                context.VetoResponse = ErrorResponse.BadRequest("There must be a default worker pool. To change the default, set a different worker pool as the default.");
        }
    }
}
