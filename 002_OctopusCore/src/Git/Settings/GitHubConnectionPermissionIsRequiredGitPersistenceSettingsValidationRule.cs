/*
 * Guards configuring a project with a GitHub connection as its credential, and lets requests with
 * any other credential type pass. When the project is new to Git, or the connection or URL would
 * change, two conditions must hold. The instance must allow GitHub App use, and the user must be
 * able to view GitHub App connections in the current space. Each failure returns its own single
 * error and stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Git.Settings
{
    public class GitHubConnectionPermissionIsRequiredGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        readonly IGitHubAppSettings gitHubAppSettingsProvider;
        readonly Lazy<ISpecificSpacePartition> currentSpacePartition;
        readonly IAccessChecker<SpaceGitHubAppConnection> gitHubAppConnectionAccessChecker;

        public GitHubConnectionPermissionIsRequiredGitPersistenceSettingsValidationRule(IGitHubAppSettings gitHubAppSettingsProvider, Lazy<ISpecificSpacePartition> currentSpacePartition, IAccessChecker<SpaceGitHubAppConnection> gitHubAppConnectionAccessChecker)
        {
            this.gitHubAppSettingsProvider = gitHubAppSettingsProvider;
            this.currentSpacePartition = currentSpacePartition;
            this.gitHubAppConnectionAccessChecker = gitHubAppConnectionAccessChecker;
        }

        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();
            if (!(settings.Credentials is GitHubGitCredentialUsageResource newCredential))
            {
                return true;
            }

            // Unchanged connection details pass without either check, so saving them needs neither
            // the instance setting nor the permission.
            if (RepositoryConnectionDetailsAreBeingChanged(project, settings, newCredential))
            {
                // Checked first, synchronously and with no cancellation; when GitHub Apps are
                // unavailable this is the only error reported, even if the permission is also
                // missing.
                if (!gitHubAppSettingsProvider.CanUseGitHubApp(CancellationToken.None).AsSync())
                {
                    errors.Add("GitHub connections are not enabled on this instance.");
                    return false;
                }

                if (!CanViewGitCredentialsForCurrentSpace())
                {
                    errors.Add("Access to view Git connections is required to configure the project with a GitHub connection.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same filter as the Git credential rule but against GitHub App connection access: the
        /// first result for the current space decides, and no result for it means no access.
        /// </summary>
        bool CanViewGitCredentialsForCurrentSpace() => gitHubAppConnectionAccessChecker.CanViewDocumentType()
            .Where(sp => (sp.Item1 is ISpecificSpacePartition s) && s.SpaceId == currentSpacePartition.Value.SpaceId)
            .ToArray() is var canViewGitCredentialsForCurrentSpace && canViewGitCredentialsForCurrentSpace.Any() && canViewGitCredentialsForCurrentSpace.First().Item2.IsAllowed;

        bool RepositoryConnectionDetailsAreBeingChanged(Project project, GitPersistenceSettingsResource newSettings, GitHubGitCredentialUsageResource newCredential)
        {
            var existingSettings = project.PersistenceSettings as GitPersistenceSettings;

            // A project not yet stored in Git always counts as a change, which also keeps the two
            // helpers below from receiving null settings.
            return existingSettings == null
                   || CredentialReferenceIsGoingToChange(existingSettings, newCredential)
                   || UrlIsGoingToChange(existingSettings, newSettings);
        }

        bool CredentialReferenceIsGoingToChange(GitPersistenceSettings existingSettings, GitHubGitCredentialUsageResource newCredential)
        {
            // Switching from any non-GitHub credential counts as a change regardless of
            // identifiers.
            if (!(existingSettings.Credentials is GitHubAppConnectionGitRepositoryAccessCredential existingCredential))
                return true;
            return newCredential.Id != existingCredential.GitHubAppConnectionId.Value;
        }

        bool UrlIsGoingToChange(GitPersistenceSettings existingSettings, GitPersistenceSettingsResource newSettings)
        {
            // Case-sensitive comparison, as in the Git credential rule.
            return newSettings.Url != existingSettings.Url;
        }
    }
}
