/*
 * Blocks a worker pool operation before mapping, with a 400 Bad Request, when the pool model is
 * non-null and marked as default. A null model passes without a veto.
 */
using Nevermore;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class DefaultWorkerPoolCannotBeDeleted : PersistenceRule<WorkerPool, WorkerPoolResource>
    {
        public override string Description => "Customers on the old licencing model can't add worker pools";
        public IRelationalTransaction Transaction { get; set; }

        protected override void BeforeMap(WorkerPool model, WorkerPoolResource resource, ISpecialRuleContext context)
        {
            if (model != null && model.IsDefault)
            {
                context.VetoResponse = ErrorResponse.BadRequest(new[] { $"The default worker pool cannot be deleted" });
            }
        }
    }
}
