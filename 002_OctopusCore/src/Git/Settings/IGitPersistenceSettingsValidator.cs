/*
 * Validates Git persistence settings for a project. Each rule returns a bool and fills an out list
 * of error messages. The validator's Assert methods return nothing, so they can only signal
 * failure by throwing.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using System.Collections.Generic;

namespace Octopus.Core.Git.Settings
{
    public interface IGitPersistenceSettingsValidationRule
    {
        bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors);
    }

    public interface IGitPersistenceSettingsValidator
    {
        void AssertCanConvertProjectToGit(Project project, GitPersistenceSettingsResource gitPersistenceSettingsResource);
        void AssertSettingsAreValid(Project project, GitPersistenceSettingsResource gitPersistenceSettingsResource);
    }
}
