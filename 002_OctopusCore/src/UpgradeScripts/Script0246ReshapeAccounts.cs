/*
 * Rewrites every row of the Account table so that type-specific fields sit under a nested Details
 * object. Execute reads all rows first. For each row, ConvertAccount parses the JSON and picks a
 * converter from the AccountType column. The converter builds Details, moves its fields into it
 * and re-serializes through UpdateJson, and the result is written back with UpdateJson on the
 * executor. AccountRecord carries the state between these steps: Json as read and then as
 * rewritten, and the parsed JObject that all helpers edit in place.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0246ReshapeAccounts : DbCommandExecutorUpgradeScript
    {
        const string SelectAccountsQuery = "SELECT Id, AccountType, JSON from [dbo].[Account]";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList drains the whole result set before the first update is issued, so the read is
            // complete before any row is rewritten.
            foreach (var account in commandExecutor.Stream(SelectAccountsQuery, record => new AccountRecord(
                record["Id"].ToString(),
                record["AccountType"].ToString(),
                record["JSON"].ToString())).ToList())
            {
                ConvertAccount(account);

                commandExecutor.UpdateJson("Account", account.Id, account.Json);
            }
        }

        /// <summary>
        /// An AccountType not matched below throws, which stops the loop in Execute at that row;
        /// updates for earlier rows have already been issued.
        /// </summary>
        internal void ConvertAccount(AccountRecord account)
        {
            var jobject = JObject.Parse(account.Json);
            // Stored on the record so that the converter and helper methods all edit the same
            // parsed tree.
            account.JObject = jobject;

            switch(account.Type)
            {
            case "AmazonWebServicesAccount":
                ConvertAwsAccount(account);
                break;

            case "AzureServicePrincipal":
                ConvertAzureServicePrincipalAccount(account);
                break;
            
            case "AzureSubscription":
                ConvertAzureSubscriptionAccount(account);
                break;

            case "Token":
                ConvertTokenAccount(account);
                break;

            case "UsernamePassword":
                ConvertUsernamePasswordAccount(account);
                break;

            case "SshKeyPair":
                ConvertSshAccount(account);
                break;

            default:
                throw new Exception("Found unexpected Account type (" + account.Type + ")");
            }
        }

        void ConvertAwsAccount(AccountRecord account)
        {
            // Details must be created first, because MovePropertyToDetails indexes into it and has
            // nothing to write into otherwise.
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "AccessKey");
            MovePropertyToDetails(account, "SecretKey");

            UpdateJson(account);
        }

        void ConvertAzureSubscriptionAccount(AccountRecord account)
        {
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "SubscriptionNumber");
            MovePropertyToDetails(account, "CertificateThumbprint");
            MovePropertyToDetails(account, "AzureEnvironment");
            MovePropertyToDetails(account, "ServiceManagementEndpointBaseUri");
            MovePropertyToDetails(account, "ServiceManagementEndpointSuffix");
            MovePropertyToDetails(account, "CertificateBytes");

            UpdateJson(account);
        }

        void ConvertAzureServicePrincipalAccount(AccountRecord account)
        {
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "SubscriptionNumber");
            MovePropertyToDetails(account, "ClientId");
            MovePropertyToDetails(account, "TenantId");
            MovePropertyToDetails(account, "Password");
            MovePropertyToDetails(account, "AzureEnvironment");
            MovePropertyToDetails(account, "ResourceManagementEndpointBaseUri");
            MovePropertyToDetails(account, "ActiveDirectoryEndpointBaseUri");

            UpdateJson(account);
        }

        void ConvertSshAccount(AccountRecord account)
        {
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "Username");
            MovePropertyToDetails(account, "PrivateKeyFile");
            MovePropertyToDetails(account, "PrivateKeyPassphrase");

            UpdateJson(account);
        }

        void ConvertUsernamePasswordAccount(AccountRecord account)
        {
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "Username");
            MovePropertyToDetails(account, "Password");

            UpdateJson(account);
        }

        void ConvertTokenAccount(AccountRecord account)
        {
            CreateDetailsProperty(account);

            MovePropertyToDetails(account, "Token");

            UpdateJson(account);
        }

        /// <summary>
        /// Replaces any existing Details with a fresh object holding only __type, set from the
        /// AccountType column, for example {"__type":"Token"} for a token account.
        /// </summary>
        void CreateDetailsProperty(AccountRecord account)
            => account.JObject["Details"] = JObject.FromObject(new {__type = account.Type});

        void UpdateJson(AccountRecord account)
        {
            // Removing a key that is absent does nothing, so these two lines also hold for
            // documents that lack either property.
            account.JObject.Remove("ExpandsVariableType");
            account.JObject.Remove("AccountType");

            // Formatting.None yields compact JSON with no indentation; Execute writes this string,
            // not the JObject.
            account.Json = account.JObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        void MovePropertyToDetails(AccountRecord account, string propertyName)
        {
            // Copies the top-level value into Details and then deletes the top-level key, so
            // {"Token":"x"} ends up as {"Details":{"__type":"Token","Token":"x"}} once UpdateJson
            // runs.
            account.JObject["Details"][propertyName] = account.JObject[propertyName];
            account.JObject.Remove(propertyName);
        }

        /// <summary>
        /// Type comes from the AccountType column, not from the JSON, and decides the converter;
        /// JObject stays null until ConvertAccount parses Json.
        /// </summary>
        internal class AccountRecord
        {
            public AccountRecord (string id, string accountType, string json)
            {
                Id = id;
                Json = json;
                Type = accountType;
            }

            public string Id { get; }
            public string Json { get; set; }
            public string Type { get; set; }
            public JObject JObject { get; set; }
        }
    }
}
