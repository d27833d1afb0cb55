/*
 * Copies a Git project's conversion state, meaning whether variables and runbooks are stored in
 * Git, into its API resource form, field for field.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Mapping;

public static class GitPersistenceSettingsConversionStateExtensionMethods
{
    public static GitPersistenceSettingsConversionStateResource ToGitPersistenceSettingsConversionStateResource(this GitPersistenceSettingsConversionState source)
        => new()
        {
            VariablesAreInGit = source.VariablesAreInGit,
            RunbooksAreInGit = source.RunbooksAreInGit
        };
}
