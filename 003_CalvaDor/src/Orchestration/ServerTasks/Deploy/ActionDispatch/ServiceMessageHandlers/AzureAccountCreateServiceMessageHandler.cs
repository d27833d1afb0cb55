/*
 * Handles the "create-azureaccount" service message, which must carry a "type" property;
 * "serviceprincipal" is the only accepted value, and a missing or different type throws. For a
 * service principal, HandleServiceMessage validates the subscription, application and tenant ids
 * and the password. It also checks both endpoint URIs when a custom Azure environment is named. It
 * then creates or updates the account by name, applies environment and tenant scoping from the
 * deployment variables, and stores it. Updating reuses BuildServicePrincipalAccount to read the
 * message, then copies each field onto the stored account.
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
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Script;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class AzureAccountCreateServiceMessageHandler : ServiceMessageHandlerCreateAccountBase, IHandleServiceMessages
    {
        public AzureAccountCreateServiceMessageHandler(ILog logger, IOctopusRelationalStore store, IEventStore eventStore, ISpecificSpacePartition spacePartition)
            : base(logger, store, eventStore, spacePartition)
        {
        }

        public override string ServiceMessageType => "create-azureaccount";

        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            // The action is passed to LogScriptOutputAction before any checks, so it is handed
            // over even when the message is later rejected.
            LogScriptOutputAction(action, nameof(AzureAccountCreateServiceMessageHandler));
            var variableDictionary = variables.ToDictionary();

            if (!action.Properties.ContainsKey("type"))
                throw new Exception($"{nameof(AzureAccountCreateServiceMessageHandler)}.{nameof(HandleServiceMessage)}: Azure account type is missing in the service message");
            var type = action.Properties["type"];

            // The comparison is exact and case-sensitive, so a type of "ServicePrincipal" falls to
            // the else branch and throws.
            if ("serviceprincipal" == type)
            {
                ValidateAzureServicePrincipalAccountAction(action);
                var account = CreateOrUpdateServicePrincipalAccount(action);
                ApplyScopingToAccount(account,
                    GetStrings(variableDictionary[SpecialVariables.Environment.Id]),
                    GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Id]),
                    GetStrings(variableDictionary[SpecialVariables.Deployment.Tenant.Tags]));

                StoreAccount(account);
            }
            else throw new Exception($"{nameof(AzureAccountCreateServiceMessageHandler)}.{nameof(HandleServiceMessage)}: Azure account type, {type}, not valid");
        }

        /// <summary>
        /// When updating is allowed and an account with the message's name exists, its type is
        /// checked against AzureServicePrincipal and the message's values are copied onto it. If
        /// CanUpdateExisting is false, account stays null and a new account is built even when that
        /// name is already in use.
        /// </summary>
        Account CreateOrUpdateServicePrincipalAccount(ScriptOutputAction action)
        {
            Account account = null;
            if (CanUpdateExisting(action))
            {
                account = GetAccounts(action.Properties["name"]).FirstOrDefault();
                if (null != account)
                {
                    ValidateAccountTypeIs(account, AccountType.AzureServicePrincipal);
                    UpdateServicePrincipalAccount((AzureServicePrincipalAccount)account, action);
                }
            }

            return account ?? BuildServicePrincipalAccount(action);
        }

        /// <summary>
        /// All checks are computed before any reporting, so the error list names every problem at
        /// once rather than stopping at the first.
        /// </summary>
        void ValidateAzureServicePrincipalAccountAction(ScriptOutputAction action)
        {
            // Subscription, application and tenant ids are checked with ContainsPropertyWithGuid,
            // while the password is only checked with ContainsPropertyWithValue.
            var subscriptionNumberValid = ContainsPropertyWithGuid(action, "azSubscriptionId");
            var clientIdValid = ContainsPropertyWithGuid(action, "azApplicationId");
            var tenantIdValid = ContainsPropertyWithGuid(action, "azTenantId");
            var passwordValid = ContainsPropertyWithValue(action, "azPassword");
            var validAction = subscriptionNumberValid && clientIdValid && tenantIdValid && passwordValid;

            var customEndpoint = ContainsPropertyWithValue(action, "azEnvironment");
            var baseUriValid = ContainsPropertyWithValue(action, "azBaseUri");
            var resourceManagementBaseUriValid = ContainsPropertyWithValue(action, "azResourceManagementBaseUri");
            // The endpoint URIs are required only when azEnvironment has a value. For example,
            // azEnvironment set with azBaseUri absent makes the action invalid, while with no
            // azEnvironment both URIs are not considered at all.
            if (customEndpoint)
                validAction = validAction && baseUriValid && resourceManagementBaseUriValid;

            if (!validAction)
            {
                var errorMessages = new List<string>();
                if (!subscriptionNumberValid) errorMessages.Add("Subscription Id is missing or invalid");
                if (!clientIdValid) errorMessages.Add("Application Id is missing or invalid");
                if (!tenantIdValid) errorMessages.Add("Tenant Id is missing or invalid");
                if (!passwordValid) errorMessages.Add("Password is missing");
                if (customEndpoint && !baseUriValid) errorMessages.Add("AD Endpoint Base Uri is missing");
                if (customEndpoint && !resourceManagementBaseUriValid) errorMessages.Add("Resource Mangement Base Uri is missing");
                // The array holds one message per failing check, including the endpoint messages
                // only when a custom environment was named.
                ActionNotValid(action, errorMessages.ToArray());
            }
        }

        /// <summary>
        /// The space id comes from the partition for AzureServicePrincipalAccount, and the five
        /// core fields are read straight from the message properties.
        /// </summary>
        Account BuildServicePrincipalAccount(ScriptOutputAction action)
        {
            var account =  new AzureServicePrincipalAccount(spacePartition.GetSpaceId<AzureServicePrincipalAccount>())
            {
                SubscriptionNumber = action.Properties["azSubscriptionId"],
                ClientId = action.Properties["azApplicationId"],
                Name = action.Properties["name"],
                Password = action.Properties["azPassword"],
                TenantId = action.Properties["azTenantId"]
            };

            // Custom environment fields are assigned only when azEnvironment has a value;
            // otherwise this method leaves them as the new account holds them.
            if (ContainsPropertyWithValue(action, "azEnvironment"))
            {
                account.AzureEnvironment = action.Properties["azEnvironment"];
                account.ActiveDirectoryEndpointBaseUri = action.Properties["azBaseUri"];
                account.ResourceManagementEndpointBaseUri = action.Properties["azResourceManagementBaseUri"];
            }

            return account;
        }

        /// <summary>
        /// Builds a throwaway account from the message and copies each field across, so the stored
        /// account object keeps its own identity while taking the message's values. Without
        /// azEnvironment, the copied endpoint fields are those of a freshly built account, which
        /// replaces whatever endpoint values the stored account had.
        /// </summary>
        void UpdateServicePrincipalAccount(AzureServicePrincipalAccount existingAccount, ScriptOutputAction action)
        {
            var serviceAccountWithNewDetails = (AzureServicePrincipalAccount)BuildServicePrincipalAccount(action);
            existingAccount.ActiveDirectoryEndpointBaseUri = serviceAccountWithNewDetails.ActiveDirectoryEndpointBaseUri;
            existingAccount.AzureEnvironment = serviceAccountWithNewDetails.AzureEnvironment;
            existingAccount.ClientId = serviceAccountWithNewDetails.ClientId;
            existingAccount.Password = serviceAccountWithNewDetails.Password;
            existingAccount.ResourceManagementEndpointBaseUri = serviceAccountWithNewDetails.ResourceManagementEndpointBaseUri;
            existingAccount.SubscriptionNumber = serviceAccountWithNewDetails.SubscriptionNumber;
            existingAccount.TenantId = serviceAccountWithNewDetails.TenantId;
            existingAccount.Name = serviceAccountWithNewDetails.Name;
        }
    }
}
