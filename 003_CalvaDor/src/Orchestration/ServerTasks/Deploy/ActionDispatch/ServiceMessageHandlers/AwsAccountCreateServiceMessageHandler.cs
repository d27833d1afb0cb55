/*
 * Handles the "create-awsaccount" script service message by turning its name, access key and
 * secret key properties into an AWS account record. HandleServiceMessage validates those
 * properties first. It then either updates an existing account with the same name, when
 * CanUpdateExisting allows it, or builds a new one. Next it applies environment, tenant and
 * tenant-tag scoping read from the deployment variables and stores the result. Validation, lookup,
 * scoping and storage helpers come from ServiceMessageHandlerCreateAccountBase.
 */
using Octopus.Core.Model.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octostache;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class AwsAccountCreateServiceMessageHandler : ServiceMessageHandlerCreateAccountBase, IHandleServiceMessages
    {
        public AwsAccountCreateServiceMessageHandler(ILog logger, IOctopusRelationalStore store, IEventStore eventStore, ISpecificSpacePartition spacePartition)
            : base(logger, store, eventStore, spacePartition)
        {
        }

        public override string ServiceMessageType => "create-awsaccount";

        /// <summary>
        /// Validation runs before the update-or-create choice, and scoping is applied to whichever
        /// account was chosen, so an updated account also receives the current deployment's
        /// environment and tenant scope.
        /// </summary>
        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            ValidateAwsAccountAction(action);

            Account account = CanUpdateExisting(action)
                ? UpdateExistingTokenAccount(action)
                : BuildAwsAccount(action);

            // The variable collection is flattened to a dictionary so the environment id, tenant
            // id and tenant tags can be read by their special variable names, each passed through
            // GetStrings before scoping.
            VariableDictionary variableDictionary = variables.ToDictionary();
            ApplyScopingToAccount(account,
                GetStrings(variableDictionary[SpecialVariables.Environment.Id]),
                GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Id]),
                GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Tags]));

            StoreAccount(account);
        }

        /// <summary>
        /// Takes the first account whose name matches the message's name, requires it to be an AWS
        /// account, and overwrites its keys and name in place. When no account has that name, the
        /// null-conditional chain yields null and the ?? builds a fresh account instead.
        /// </summary>
        Account UpdateExistingTokenAccount(ScriptOutputAction action)
        {
            return GetAccounts(action.Properties["name"])
                .FirstOrDefault()
                ?.Tee(account => ValidateAccountTypeIs(account, AccountType.AmazonWebServicesAccount))
                .Map(account => account as AmazonWebServicesAccount)
                .Tee(account => UpdateAwsAccount(account, action))
                ?? BuildAwsAccount(action);
        }

        /// <summary>
        /// Each of these three checks asks ContainsPropertyWithValue about one property key:
        /// "accessKey", "secretKey" or "name".
        /// </summary>
        bool IsAccessKeyValid(ScriptOutputAction action)
            => ContainsPropertyWithValue(action, "accessKey");

        bool IsSecretKeyValid(ScriptOutputAction action)
            => ContainsPropertyWithValue(action, "secretKey");

        bool IsNameValid(ScriptOutputAction action)
            => ContainsPropertyWithValue(action, "name");

        /// <summary>
        /// Every check is evaluated before reporting, so all problems are named together. For
        /// example, a message carrying only a name reports both the secret key and the access key
        /// messages in one call to ActionNotValid.
        /// </summary>
        void ValidateAwsAccountAction(ScriptOutputAction action)
        {
            var isSecretKeyValid = IsSecretKeyValid(action);
            var isAccessKeyValid = IsAccessKeyValid(action);
            var isNameValid =  IsNameValid(action);

            // All three present: return early without building an error list.
            if(isSecretKeyValid && isAccessKeyValid && isNameValid)
                return;

            var errorMessages = new List<string>();
            if (!isSecretKeyValid)
                errorMessages.Add("Secret Key is missing or invalid");
            if (!isAccessKeyValid)
                errorMessages.Add("Access Key is missing or invalid");
            if (!isNameValid)
                errorMessages.Add("Name is missing or invalid");

            ActionNotValid(action, errorMessages); 
        }

        /// <summary>
        /// Each lambda assigns one value from the message onto the existing account object, which
        /// HandleServiceMessage later scopes and stores.
        /// </summary>
        void UpdateAwsAccount(AmazonWebServicesAccount existingAccount, ScriptOutputAction action)
        {
            existingAccount
                .Tee(e => e.SecretKey = action.Properties["secretKey"])
                .Tee(e => e.AccessKey = action.Properties["accessKey"])
                .Tee(e => e.Name = action.Properties["name"]);
        }

        /// <summary>
        /// The space id comes from the current space partition. Name and keys are read straight
        /// from the message properties, which ValidateAwsAccountAction has checked in
        /// HandleServiceMessage before this runs.
        /// </summary>
        Account BuildAwsAccount(ScriptOutputAction action)
        {
            return new AmazonWebServicesAccount(spacePartition.GetSpaceId<Account>())
            {
                Name = action.Properties["name"],
                SecretKey = action.Properties["secretKey"],
                AccessKey = action.Properties["accessKey"],
            };
        }
    }
}
