/*
 * Checks that URL, authentication details, default branch and base path are present, collecting
 * one message per missing item rather than stopping at the first, and fails when any were added.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Settings
{
    public class RequiredFieldsMustBeSetGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();
            if (string.IsNullOrWhiteSpace(settings.Url))
            {
                errors.Add("A URL must be provided.");
            }

            // Username and password credentials need a non-blank username and a password with
            // HasValue set whose NewValue is not the exact empty string. A reference credential
            // needs a non-null Id. Every other credential type passes.
            if ((!(settings.Credentials is UsernamePasswordGitCredentialUsageResource usernamePasswordCredential) ||
                (!string.IsNullOrWhiteSpace(usernamePasswordCredential.Username)
                    && usernamePasswordCredential.Password != null
                    && usernamePasswordCredential.Password.HasValue
                    && usernamePasswordCredential.Password.NewValue != string.Empty)) &&
                (!(settings.Credentials is ReferenceGitCredentialUsageResource referenceGitCredential) || referenceGitCredential.Id != null))
            {
                // Data is valid
            }
            else
            {
                errors.Add("Authentication details must be provided.");
            }

            if (settings.DefaultBranch == null || string.IsNullOrWhiteSpace(settings.DefaultBranch.Value))
            {
                errors.Add("A default branch must be provided.");
            }

            // Null and whitespace-only values both count as missing, here and for the default
            // branch above.
            if (settings.BasePath == null || string.IsNullOrWhiteSpace(settings.BasePath.Value))
            {
                errors.Add("A base path must be provided.");
            }

            return !errors.Any();
        }
    }
}
