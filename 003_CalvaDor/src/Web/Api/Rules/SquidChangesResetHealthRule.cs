/*
 * Before a machine is stored, its health is cleared if its SQUID is null, empty or whitespace.
 */
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SquidChangesResetHealthRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description
        {
            get { return ""; }
        }

        protected override void AfterMapBeforeStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            // The base rule's step runs first, before the health check.
            base.AfterMapBeforeStore(model, resource, context);

            if (string.IsNullOrWhiteSpace(model.Squid))
            {
                model.Health = null;
            }
        }
    }
}
