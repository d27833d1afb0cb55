/*
 * Handles create-userpassaccount service messages by saving a username and password account built
 * from the message's name, username and password. HandleServiceMessage validates all three
 * properties, then either updates the account found by name, when the base CanUpdateExisting
 * allows it, or builds a new one. The account is then scoped to the running deployment's
 * environment, tenant and tenant tags and saved through the base StoreAccount.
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
    public class UserPassAccountCreateServiceMessageHandler : ServiceMessageHandlerCreateAccountBase, IHandleServiceMessages
    {
        public UserPassAccountCreateServiceMessageHandler(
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

        public override string ServiceMessageType => "create-userpassaccount";

        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            // Checks username, password and name before any account is looked up or built.
            ValidateTokenAccountAction(action);

            // When CanUpdateExisting is false a new account is built even if one with the same
            // name already exists.
            var account = CanUpdateExisting(action)
                ? UpdateExistingTokenAccount(action)
                : BuildUserPassAccount(action);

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
        /// Takes the first account found under the message's name and requires it to be a
        /// UsernamePassword account before casting and updating it in place.
        /// </summary>
        private Account UpdateExistingTokenAccount(ScriptOutputAction action)
        {
            var existingAccount = GetAccounts(action.Properties["name"]).FirstOrDefault();
            var updatedAccount = existingAccount
                ?.Tee(account => ValidateAccountTypeIs(account, AccountType.UsernamePassword))
                .Map(account => account as UsernamePasswordAccount)
                .Tee(account => UpdateUserPassAccount(account, action));

            // With no existing match a new account is built, so a name not yet in use does not
            // stop the message.
            return updatedAccount ?? BuildUserPassAccount(action);
        }

        private bool IsUsernameValid(ScriptOutputAction action) => ContainsPropertyWithValue(action, "username");

        private bool IsPasswordValid(ScriptOutputAction action) => ContainsPropertyWithValue(action, "password");

        private bool IsNameValid(ScriptOutputAction action) => ContainsPropertyWithValue(action, "name");

        /// <summary>
        /// Collects one message per missing property before reporting; for example a message with
        /// only a name gets the username and password errors together in one ActionNotValid call.
        /// </summary>
        private void ValidateTokenAccountAction(ScriptOutputAction action)
        {
            var usernameValid = IsUsernameValid(action);
            var passwordValid = IsPasswordValid(action);
            var nameValid = IsNameValid(action);

            if (!usernameValid || !passwordValid || !nameValid)
            {
                var errors = new List<string>();
                if (!usernameValid) errors.Add("Username is missing or invalid");
                if (!passwordValid) errors.Add("Password is missing or invalid");
                if (!nameValid) errors.Add("Name is missing or invalid");

                ActionNotValid(action, errors);
            }
        }
        
        /// <summary>
        /// Replaces username, password and name on the loaded account object rather than creating a
        /// new one, so its identity is kept.
        /// </summary>
        private void UpdateUserPassAccount(
            UsernamePasswordAccount existingAccount,
            ScriptOutputAction action)
        {
            existingAccount
                .Tee(e => e.Username = action.Properties["username"])
                .Tee(e => e.Password = action.Properties["password"])
                .Tee(e => e.Name = action.Properties["name"]);
        }

        /// <summary>
        /// New accounts take the space id from the current space partition.
        /// </summary>
        private Account BuildUserPassAccount(ScriptOutputAction action)
        {
            return new UsernamePasswordAccount(spacePartition.GetSpaceId<Account>())
            {
                Name = action.Properties["name"],
                Username = action.Properties["username"],
                Password = action.Properties["password"]
            };
        }
    }
}
