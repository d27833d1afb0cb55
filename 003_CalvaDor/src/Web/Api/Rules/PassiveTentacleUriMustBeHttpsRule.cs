/*
 * Requires a machine with a listening tentacle endpoint to carry an absolute HTTPS URI, and vetoes
 * the save with a bad request otherwise; other endpoint kinds pass through unchecked.
 */
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class PassiveTentacleUriMustBeHttpsRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description => "";

        protected override void AfterMapBeforeStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            var listeningEndpoint = model.Endpoint as ListeningTentacleEndpoint;
            // Polling endpoints and any other endpoint types are not checked.
            if (listeningEndpoint == null)
                return;
            // A null, relative or non-https URI fails; the scheme is lower-cased before the
            // comparison, so "HTTPS" also passes.
            if (listeningEndpoint.Uri == null || !listeningEndpoint.Uri.IsAbsoluteUri || listeningEndpoint.Uri.Scheme.ToLower() != "https")
                context.VetoResponse = ErrorResponse.BadRequest("An HTTPS address must be supplied for the machines's URI");
        }
    }
}
