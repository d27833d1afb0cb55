/*
 * When a machine policy marked as default is about to be saved, clears the default flag on every
 * other stored default policy. A save that is not a default returns at once. The demoted policies
 * are updated in the same injected transaction as the save.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Policies;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ThereCanOnlyBeOneDefaultMachinePolicyRule : PersistenceRule<MachinePolicy, Core.Resources.MachinePolicyResource>
    {
        public override string Description => "Only one default machine policy is allowed";
        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(MachinePolicy model, Core.Resources.MachinePolicyResource resource, ISpecialRuleContext context)
        {
            if (!model.IsDefault)
            {
                return;
            }

            var currentDefaults = Transaction.Query<MachinePolicy>().Where(p => p.IsDefault).ToList();

            // Leaving out the model's own Id means that saving the current default again does not
            // clear its flag.
            var oldDefaults = currentDefaults.Where(p => p.Id != model.Id).ToList();

            foreach (var defaultMachinePolicy in oldDefaults)
            {
                defaultMachinePolicy.IsDefault = false;
                Transaction.Update(defaultMachinePolicy);
            }
        }
    }
}
