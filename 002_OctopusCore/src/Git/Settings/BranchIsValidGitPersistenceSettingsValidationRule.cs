/*
 * Rejects a default branch whose canonical name LibGit2Sharp does not accept as a reference name,
 * returning one error.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace Octopus.Core.Git.Settings
{
    public class BranchIsValidGitPersistenceSettingsValidationRule : IGitPersistenceSettingsValidationRule
    {
        public bool IsValid(Project project, GitPersistenceSettingsResource settings, out List<string> errors)
        {
            errors = new List<string>();
            // A null default branch passes here; the required-fields rule is the one that reports
            // a missing branch.
            if (settings.DefaultBranch != null && !LibGit2Sharp.Reference.IsValidName(settings.DefaultBranch.ToCanonicalName()))
            {
                errors.Add($"'{settings.DefaultBranch.Value}' is not a valid branch name.");
                return false;
            }
            return true;
        }
    }
}
