/*
 * Guards connecting a project to a shared Git credential by reference. Requests using other
 * credential types pass at once. Otherwise the rule passes when the user may view Git credentials
 * in the current space. When the user cannot, it fails with one error if either the referenced
 * credential or the repository URL would change. Requests that leave both unchanged pass without
 * the permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Git.Settings
{
    public class GitCredentialPermissionIsRequiredGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        readonly IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;
        readonly Lazy<ISpecificSpacePartition> currentSpacePartition;

        public GitCredentialPermissionIsRequiredGitPersistenceSettingsValidationRule(IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore, Lazy<ISpecificSpacePartition> currentSpacePartition)
        {
            this.gitCredentialDocumentStore = gitCredentialDocumentStore;
            this.currentSpacePartition = currentSpacePartition;
        }

        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();
            // Null when the project is not yet stored in Git; both change checks accept a null
            // here and then treat any set value as a change.
            var existingSettings = project.PersistenceSettings as GitPersistenceSettings;
            if (!(settings.Credentials is ReferenceGitCredentialUsageResource newCredential))
            {
                return true;
            }
            if (CanViewGitCredentialsForCurrentSpace())
                // User can access git credentials, so we're ok
                return true;

            // The user can't access the git credentials.
            // Git credentials are a shared resource, so most likely the user is trying to connect to someone else's credential
            if (CredentialReferenceIsGoingToChange(existingSettings, newCredential))
            {
                errors.Add("Access to view Git credentials is required to connect the project to a Git credential.");
                return false;
            }
            // Only reached when the credential reference is unchanged, so at most one error is
            // ever added.
            if (UrlIsGoingToChange(existingSettings, settings))
            {
                errors.Add("Access to view Git credentials is required when changing repository URL while using a shared credential.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only access results whose partition is the current space, and passes only if the
        /// first of them is allowed; it returns false when none exist. The lazy partition is
        /// resolved only when a result with a specific space partition is checked.
        /// </summary>
        bool CanViewGitCredentialsForCurrentSpace() => gitCredentialDocumentStore.GetQueryExecutor().GetAccessChecker<SpaceGitCredential>().CanViewDocumentType()
            .Where(sp => (sp.Item1 is ISpecificSpacePartition s) && s.SpaceId == currentSpacePartition.Value.SpaceId)
            .ToArray() is var canViewGitCredentialsForCurrentSpace && canViewGitCredentialsForCurrentSpace.Any() && canViewGitCredentialsForCurrentSpace.First().Item2.IsAllowed;

        bool CredentialReferenceIsGoingToChange(GitPersistenceSettings existingSettings, ReferenceGitCredentialUsageResource newCredential)
        {
            var existingCredentialReference = existingSettings?.Credentials is ReferenceGitRepositoryAccessCredential existingCredential ? existingCredential.GitCredentialId.Value : null;
            return newCredential.Id != existingCredentialReference;
        }

        bool UrlIsGoingToChange(GitPersistenceSettings existingSettings, GitPersistenceSettingsResource newSettings)
        {
            // A plain string comparison, so a URL differing only in letter case counts as a
            // change.
            return newSettings.Url != existingSettings?.Url;
        }
    }
}
