/*
 * Blocks any save that would take the default status away from the machine policy currently stored
 * as default. It does this by setting a veto response on the shared rule context before the
 * resource is mapped onto the model.
 */
using Nevermore;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ADefaultMachinePolicyMustExist : PersistenceRule<MachinePolicy, MachinePolicyResource>
    {
        public override string Description => "There must be a default machine policy";

        public IRelationalTransaction Transaction { get; set; }

        protected override void BeforeMap(MachinePolicy model, MachinePolicyResource resource, ISpecialRuleContext context)
        {
            // A null model skips the check, and only clearing IsDefault on the existing default
            // policy is refused.
            if (model != null && model.IsDefault && !resource.IsDefault)
                context.VetoResponse = ErrorResponse.BadRequest("There must be a default machine policy. To change which policy is the default, set the IsDefault flag on another policy.");
        }
    }
}
