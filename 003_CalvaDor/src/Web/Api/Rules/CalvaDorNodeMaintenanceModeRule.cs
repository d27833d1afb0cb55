/*
 * Before a node resource is mapped, refuses to put a node into maintenance mode when only one node
 * is outside maintenance mode. The injected transaction is used to count those nodes.
 */
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CalvaDorNodeMaintenanceModeRule : PersistenceRule<CalvaDorNode, CalvaDorNodeResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description
        {
            get { return "Ensures you can't put a single node server into maintenance mode."; }
        }

        protected override void BeforeMap(CalvaDorNode model, CalvaDorNodeResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            // Only a switch from off to on is checked, so turning maintenance mode off or resaving
            // with no change passes.
            if (resource.IsInMaintenanceMode && model.IsInMaintenanceMode != resource.IsInMaintenanceMode)
            {
                // A count of one means this node is the last node still serving.
                if (Transaction.Query<CalvaDorNode>().Where("[IsInMaintenanceMode] = 0").Count() == 1)
                {
                    context.VetoResponse = ErrorResponse.BadRequest("You cannot drain a single node when it is the only node available.");
                    return;
                }
            }
        }
    }
}
