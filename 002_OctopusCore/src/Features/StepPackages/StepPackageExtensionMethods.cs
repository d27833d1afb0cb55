/*
 * Translates the account types that a step package supports for discovery into cloud connection
 * types, using a fixed map that covers two Azure account types and one AWS account type.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using AzureAccountTypes = CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountTypes;
using AwsAccountTypes = CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountTypes;

namespace Octopus.Core.Features.StepPackages
{
    public static class StepPackageExtensionMethods
    {
        /// <summary>
        /// The map has three keys; any account type without a key here gets no cloud connection
        /// type.
        /// </summary>
        private static readonly Dictionary<AccountType, CloudConnectionType> TargetAccountTypeToCloudConnectionTypeMap = new()
        {
            // Map all Azure account types to CloudConnectionType.Azure
            { AzureAccountTypes.AzureServicePrincipalAccountType, CloudConnectionType.Azure },
            { AzureAccountTypes.AzureOidcAccountType, CloudConnectionType.Azure },

            // Map all AWS account types to CloudConnectionType.Aws
            { AwsAccountTypes.AmazonWebServicesAccountType, CloudConnectionType.Aws },
        };

        /// <summary>
        /// Runs lazily when enumerated; each supported type string is wrapped as an AccountType,
        /// and types without a matching key are skipped. Output keeps input order with no
        /// de-duplication, so a package listing both Azure types yields Azure twice.
        /// </summary>
        public static IEnumerable<CloudConnectionType> GetTargetDiscoveryCloudConnectionTypes(this IStepPackage stepPackage)
        {
            foreach (var sourceAccountType in stepPackage.SupportedDiscoveryAccountTypes.Select(t => new AccountType(t)))
            {
                if (TargetAccountTypeToCloudConnectionTypeMap.TryGetValue(sourceAccountType, out var cloudConnectionType))
                    yield return cloudConnectionType;
            }
        }
    }
}
