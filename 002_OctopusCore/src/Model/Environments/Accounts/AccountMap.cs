/*
 * Maps every Account subtype into one Nevermore table and recognises account ids by their prefix.
 * TypeAndPrefix pairs each concrete account class with its lower-cased AccountType name followed
 * by a hyphen. AllPossibleDocumentIdPrefixesFromTheStartOfTime adds two further prefixes to that
 * list. LooksLikeAnAccountId tests a string against the full list. The constructor caps the Id
 * column at MaxLengthOverride, the same bound LooksLikeAnAccountId applies, and enforces unique
 * names within a space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore.Mapping;
using Octopus.Core.Resources.Accounts;

namespace Octopus.Core.Model.Environments.Accounts
{
    [DocumentTypeAuditFilter(Key = "azuresubscription,usernamepassword,azureserviceprincipal")]
    public class AccountMap : DocumentMap<Account>
    {
        //This is because of the long Id prefix used by AWS Accounts guids: AmazonWebServicesAccount-8ef9c396-9701-5f3c-8d83-094a1c47311a
        public const int MaxLengthOverride = 210;

        public static bool LooksLikeAnAccountId(string id)
        {
            // Null, blank or over-long strings are rejected before any prefix is tried, so
            // anything longer than the Id column can hold is refused.
            if (string.IsNullOrWhiteSpace(id) || id.Length > MaxLengthOverride) return false;
            // StartsWith here is case-sensitive, so "account-" and "Accounts-" are kept as
            // separate entries.
            return AllPossibleDocumentIdPrefixesFromTheStartOfTime.Any(id.StartsWith);
        }

        /// <summary>
        /// For example, AccountType.Token becomes the prefix "token-".
        /// </summary>
        public static readonly IReadOnlyList<(Type type, string idPrefix)> TypeAndPrefix = new[]
        {
            (typeof(AmazonWebServicesAccount), AccountType.AmazonWebServicesAccount),
            (typeof(AzureServicePrincipalAccount), AccountType.AzureServicePrincipal),
            (typeof(AzureAccount), AccountType.AzureSubscription),
            (typeof(SshKeyPairAccount), AccountType.SshKeyPair),
            (typeof(TokenAccount), AccountType.Token),
            (typeof(UsernamePasswordAccount), AccountType.UsernamePassword)
        }
        .Select(t => (t.Item1, t.Item2.ToString().ToLower() + "-"))
        .ToArray();

        public static readonly IReadOnlyList<string> AllPossibleDocumentIdPrefixesFromTheStartOfTime = 
            TypeAndPrefix.Select(p=>p.idPrefix)
                .Concat(new[] { "account-" }) //For some reason we have an 'Account' class which should have never been persisted
                .Concat(new[] { "Accounts-" })//The data seed sets this, do not know why
                .ToArray();

        public AccountMap()
        {
            IdColumn.MaxLength = MaxLengthOverride;
            Column(m => m.AccountType);
            Column(m => m.Name);
            Column(m => m.EnvironmentIds);
            Column(m => m.TenantIds);
            Column(m => m.TenantTags);
            Column(m => m.SpaceId);                                                
            // Name and SpaceId together must be unique, so two spaces may each hold an account
            // with the same name.
            Unique("AccountUniqueNamePerSpace", new[] { "Name", "SpaceId" }, "This account name has already been used. Please choose a different name.");
        }
    }
}
