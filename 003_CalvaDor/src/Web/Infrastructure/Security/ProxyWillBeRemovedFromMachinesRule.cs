/*
 * After a proxy is stored, clears that proxy from each deployment target and worker that
 * references it. Both machine kinds are found through RelatedDocument rows that link the machine's
 * Id to the proxy's Id. Each machine with a proxy-capable endpoint then has its ProxyId set to
 * null and is updated in the same transaction.
 */
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Resources.Users;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Clears the selection for the proxy on any machines.
    /// Note that if this is not automatic, updating the machine will fail because if the redundancy link.
    /// </summary>
    public class ProxyWillBeRemovedFromMachinesRule : PersistenceRule<Proxy, ProxyResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        protected override void AfterStore(Proxy model, ProxyResource resource, ISpecialRuleContext context)
        {
            base.AfterStore(model, resource, context);

            // Both queries go through AsUserWithAllPermissions, so the caller's own restrictions
            // do not narrow which machines get cleared.
            var deploymentTargets = Transaction.AsUserWithAllPermissions().Query<DeploymentTarget>()
                .Where("Id in (SELECT Id FROM RelatedDocument WHERE RelatedDocumentId = @proxyId)")
                .Parameter("proxyId", model.Id)
                .ToList();

            var workers = Transaction.AsUserWithAllPermissions().Query<Worker>()
                .Where("Id in (SELECT Id FROM RelatedDocument WHERE RelatedDocumentId = @proxyId)")
                .Parameter("proxyId", model.Id)
                .ToList();

            // Only endpoints implementing IEndpointWithProxy carry a ProxyId. This filter also
            // keeps the cast below from failing on other endpoint types.
            foreach (var machine in deploymentTargets.Concat<Machine>(workers)
                .Where(x => x.Endpoint is IEndpointWithProxy))
            {
                ((IEndpointWithProxy) machine.Endpoint).ProxyId = null;
                Transaction.Update(machine);
            }
        }

        public override string Description { get; } = "Remove the proxy from any machines that are using it";
    }
}
