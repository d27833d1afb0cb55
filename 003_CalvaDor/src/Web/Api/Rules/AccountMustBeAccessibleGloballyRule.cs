/*
 * Before a worker is stored, checks that any account its endpoint references has neither
 * environment nor tenant restrictions, and vetoes the save with a bad request otherwise. The
 * account is loaded through the injected transaction after the resource has been mapped onto the
 * model.
 */
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class AccountMustBeAccessibleGloballyRule : PersistenceRule<Worker, WorkerResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If the worker machine uses an Account to configure its endpoint, the account must be accessible for any deployment";

        protected override void AfterMapBeforeStore(Worker model, WorkerResource resource, ISpecialRuleContext context)
        {
            // Endpoints without an account, or with a blank AccountId, need no check.
            if (!(model.Endpoint is IEndpointWithAccount endpointWithAccount) || string.IsNullOrWhiteSpace(endpointWithAccount?.AccountId))
                return;

            var account = Transaction.LoadRequired<Account>(endpointWithAccount.AccountId);

            // Only empty environment and tenant lists together pass; for example, an account
            // limited to one environment or one tenant makes the worker save fail.
            if (account.EnvironmentIds.Count == 0 && account.TenantIds.Count == 0)
                return;

            context.VetoResponse = ErrorResponse.BadRequest("The account applied to this endpoint is not available globally for the worker.");
        }
    }
}
