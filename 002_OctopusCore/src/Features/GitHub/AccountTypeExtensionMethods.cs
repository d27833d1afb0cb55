/*
 * Maps an Octokit installation account type to its message-contract string constant. Only User and
 * Organization map.
 */
using System;
using Octokit;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public static class AccountTypeExtensionMethods
    {
        public static string ToAccountTypeString(this AccountType accountType)
        {
            switch (accountType)
            {
                case AccountType.User:
                    return GitHubAppInstallationAccountType.User;
                case AccountType.Organization:
                    return GitHubAppInstallationAccountType.Organization;
                // Any other enum value, including an undefined cast integer, throws rather than
                // returning a fallback string.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
