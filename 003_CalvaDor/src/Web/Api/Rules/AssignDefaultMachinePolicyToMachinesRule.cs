/*
 * Before a machine is mapped, gives it the default machine policy when its communication style
 * allows a policy and none was supplied. It vetoes the request if no default policy is stored.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class AssignDefaultMachinePolicyToMachinesRule : PersistenceRule<Machine, MachineResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If no machine policy is assigned, sets the default MachinePolicyId for a machine.";

        protected override void BeforeMap(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            // A null endpoint passes a null communication style to
            // MachinePolicy.CanHaveAMachinePolicy.
            if (!MachinePolicy.CanHaveAMachinePolicy(resource.Endpoint?.CommunicationStyle))
                return;

            if (!string.IsNullOrEmpty(resource.MachinePolicyId))
                return;

            // All default policies are fetched and the first id is taken; if there are none, the
            // id is null and the request is refused.
            var defaultMachinePolicyId = Transaction.Query<MachinePolicy>().Where(x => x.IsDefault).ToList().Select(x => x.Id).FirstOrDefault();
            if (defaultMachinePolicyId != null)
            {
                resource.MachinePolicyId = defaultMachinePolicyId;
                return;
            }
            context.VetoResponse = ErrorResponse.BadRequest(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
        }
    }
}
