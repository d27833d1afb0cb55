/*
 * Handles create-tokenaccount service messages by saving a token account built from the message's
 * name and token. HandleServiceMessage validates both properties, then either updates the account
 * found by name, when the base CanUpdateExisting allows it, or builds a new one. The account is
 * then scoped to the running deployment's environment, tenant and tenant tags and saved through
 * the base StoreAccount.
 */
using Octopus.Core.Model.Accounts;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    /// Handles creating new Account during deployment, run books and steps.
    /// </summary>
    public class TokenAccountCreateServiceMessageHandler : ServiceMessageHandlerCreateAccountBase, IHandleServiceMessages
    {
        public TokenAccountCreateServiceMessageHandler(
            ILog logger,
            IOctopusRelationalStore store,
            IEventStore eventStore,
            ISpecificSpacePartition spacePartition)
            : base(logger,
                store,
                eventStore,
                spacePartition)
        {
        }

        public override string ServiceMessageType => "create-tokenaccount";

        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            // Missing properties are reported before any account is looked up or built.
            ValidateTokenAccountAction(action);

            // When CanUpdateExisting is false a new account is built even if one with the same
            // name already exists.
            var account = CanUpdateExisting(action)
                ? UpdateExistingTokenAccount(action)
                : BuildTokenAccount(action);

            var variableDictionary = variables.ToDictionary();
            // Scoping uses the current deployment's environment id, tenant id and tenant tags,
            // each passed through GetStrings.
            ApplyScopingToAccount(account,
                GetStrings(variableDictionary[SpecialVariables.Environment.Id]),
                GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Id]),
                GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Tags]));

            StoreAccount(account);
        }

        /// <summary>
        /// Takes the first account found under the message's name, requires it to be a Token
        /// account, and overwrites its token and name in place.
        /// </summary>
        private Account UpdateExistingTokenAccount(ScriptOutputAction action)
        {
            var existingAccount = GetAccounts(action.Properties["name"]).FirstOrDefault();
            var updatedAccount = existingAccount
                ?.Tee(account => ValidateAccountTypeIs(account, AccountType.Token))
                .Map(account => account as TokenAccount)
                .Tee(account => UpdateTokenAccount(account, action));

            // With no existing match a new account is built, so a name not yet in use does not
            // stop the message.
            return updatedAccount ?? BuildTokenAccount(action);
        }

        private bool IsTokenValid(ScriptOutputAction action) => ContainsPropertyWithValue(action, "token");

        private bool IsNameValid(ScriptOutputAction action) => ContainsPropertyWithValue(action, "name");

        /// <summary>
        /// Both checks run before anything is reported, so a message missing both token and name
        /// gets both errors in one ActionNotValid call.
        /// </summary>
        private void ValidateTokenAccountAction(ScriptOutputAction action)
        {
            var tokenValid = IsTokenValid(action);
            var nameValid = IsNameValid(action);

            if (!tokenValid || !nameValid)
            {
                var errors = new List<string>();
                if (!tokenValid) errors.Add("Token is missing or invalid");
                if (!nameValid) errors.Add("Name is missing or invalid");

                ActionNotValid(action, errors);
            }
        }

        private void UpdateTokenAccount(
            TokenAccount existingAccount,
            ScriptOutputAction action)
        {
            existingAccount
                .Tee(e => e.Token = action.Properties["token"])
                .Tee(e => e.Name = action.Properties["name"]);
        }

        /// <summary>
        /// New accounts take the space id from the current space partition.
        /// </summary>
        private Account BuildTokenAccount(ScriptOutputAction action)
        {
            return new TokenAccount(spacePartition.GetSpaceId<Account>())
            {
                Name = action.Properties["name"],
                Token = action.Properties["token"]
            };
        }
    }
}
