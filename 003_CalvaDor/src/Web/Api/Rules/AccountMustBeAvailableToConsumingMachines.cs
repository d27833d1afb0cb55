/*
 * When an account is saved with environment restrictions, finds every deployment target whose
 * endpoint references the account. It vetoes the save if any of those targets sits in an
 * environment the account no longer covers. Because the check runs after mapping, the account's
 * new environment list is compared with the machines' stored ones.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class AccountMustBeAvailableToConsumingMachines : PersistenceRule<Account, AccountResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public override string Description => "If machines use the account, the account must remain accessible in the environments those machines appear in.";

        protected override void AfterMapBeforeStore(Account model, AccountResource resource, ISpecialRuleContext context)
        {
            // An account with no environments is unrestricted, so no machine can fall outside it.
            if (!model.EnvironmentIds.Any())
                return;

            // All deployment targets are loaded through AsUserWithAllPermissions and then filtered
            // in memory by the account id on their endpoints.
            var allMachines = Transaction.AsUserWithAllPermissions().Query<DeploymentTarget>().ToList();
            var machinesUsingAccount = allMachines.Where(m => m.Endpoint is IEndpointWithAccount endpoint && endpoint.AccountId == model.Id).ToList();

            foreach (var machine in machinesUsingAccount)
            {
                // The first machine with an environment outside the account's list is named in the
                // message. For example, a machine in [Env-1, Env-3] against an account with
                // [Env-1, Env-2] is vetoed because of Env-3.
                if (machine.EnvironmentIds.Except(model.EnvironmentIds).Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest($"The account is used by machines outside the specified environments, for example '{machine.Name}'; either move the affected machines, or include their environments in the set permitted for the account.");
                    return;
                }
            }
        }
    }
}
