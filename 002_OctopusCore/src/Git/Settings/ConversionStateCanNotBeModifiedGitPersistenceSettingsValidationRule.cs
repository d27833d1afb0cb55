/*
 * Rejects any attempt to change the conversion flags of a project that is already stored in Git.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Settings
{
    public class ConversionStateCanNotBeModifiedGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();
            if (settings.ConversionState == null) return true;

            // Projects not yet in Git pass. Flags are compared as nullable booleans, so an
            // existing null state against an incoming VariablesAreInGit of false counts as a
            // change and fails.
            if (project.PersistenceSettings is GitPersistenceSettings persistenceSettings &&
                (persistenceSettings.ConversionState?.VariablesAreInGit != settings.ConversionState?.VariablesAreInGit ||
                 persistenceSettings.ConversionState?.RunbooksAreInGit != settings.ConversionState?.RunbooksAreInGit))
            {
                errors.Add("Conversion state is read-only");
                return false;
            }

            return true;
        }
    }
}
