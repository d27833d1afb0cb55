/*
 * Requires a new password when a stored username and password credential would change its
 * repository URL or username without one being supplied.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Settings
{
    public class PasswordMustBeReEnteredGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();

            // Anonymous credentials and projects not yet in Git are never flagged.
            if (settings.Credentials.Type != GitRepositoryAccessCredentialType.Anonymous &&
                project.PersistenceSettings is GitPersistenceSettings existingSettings &&
                PasswordMustBeReentered(existingSettings, settings))
            {
                errors.Add("The password must be re-entered when changing the repository URL or username.");
            }

            return !errors.Any();
        }
        static bool PasswordMustBeReentered(GitPersistenceSettings existingSettings, GitPersistenceSettingsResource newSettings)
        {
            // Only applies when both the existing and the incoming credential are username and
            // password; switching type passes here.
            if (!(existingSettings.Credentials is UsernamePasswordGitRepositoryAccessCredential existingCredentials) ||
                !(newSettings.Credentials is UsernamePasswordGitCredentialUsageResource newCredentials))
                return false;

            var urlChanged = newSettings.Url != existingSettings.Url;
            var usernameChanged = newCredentials.Username != existingCredentials.Username;

            if (!urlChanged && !usernameChanged)
                return false;

            // Example: existing username a with a stored password, then incoming username b and no
            // NewValue, gives usernameChanged, hadPassword true and hasNewPassword false, so the
            // rule fails. A blank stored password never demands re-entry.
            var hadPassword = !string.IsNullOrWhiteSpace(existingCredentials.Password.Value);
            var hasNewPassword = !string.IsNullOrWhiteSpace(newCredentials.Password?.NewValue);

            return hadPassword && !hasNewPassword;
        }
    }
}
