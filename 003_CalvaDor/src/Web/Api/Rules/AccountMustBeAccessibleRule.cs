/*
 * Before a deployment target is stored, checks that the account used by its endpoint covers every
 * environment the target belongs to, and vetoes the save with a bad request otherwise.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class AccountMustBeAccessibleRule : PersistenceRule<DeploymentTarget, DeploymentTargetResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If the machine uses an Account to configure its endpoint, the account must be accessible in all of the Machine's environments";

        protected override void AfterMapBeforeStore(DeploymentTarget model, DeploymentTargetResource resource, ISpecialRuleContext context)
        {
            if (!(model.Endpoint is IEndpointWithAccount endpointWithAccount) || string.IsNullOrWhiteSpace(endpointWithAccount?.AccountId))
                return;

            var account = Transaction.LoadRequired<Account>(endpointWithAccount.AccountId);
            // An account with no environment ids counts as available in every environment.
            if (account.EnvironmentIds.Count == 0)
                return;

            // Every target environment must appear in the account's list. For example, a target in
            // [Env-1, Env-2] against an account with [Env-1] fails, while a target with no
            // environments passes because All is true on an empty sequence.
            if (model.EnvironmentIds.All(account.EnvironmentIds.Contains))
                return;

            context.VetoResponse = ErrorResponse.BadRequest("The account applied to this endpoint is not available in all of the environments targeted by the machine.");
        }
    }
}
