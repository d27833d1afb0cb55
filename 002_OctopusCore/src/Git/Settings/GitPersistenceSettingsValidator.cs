/*
 * Runs every registered Git persistence settings rule against a project and a proposed settings
 * resource, throwing one domain exception that carries all their errors. Converting a project also
 * requires that it is not yet stored in Git.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Settings
{
    public class GitPersistenceSettingsValidator : IGitPersistenceSettingsValidator
    {
        readonly IEnumerable<IGitPersistenceSettingsValidationRule> validationRules;

        public GitPersistenceSettingsValidator(
            IEnumerable<IGitPersistenceSettingsValidationRule> validationRules)
        {
            this.validationRules = validationRules;
        }

        public void AssertCanConvertProjectToGit(Project project, GitPersistenceSettingsResource gitPersistenceSettingsResource)
        {
            // Checked before the rules, so an already converted project gets this single message
            // instead of rule errors.
            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                throw new DomainException("Unable to convert project to version control. It is already version controlled!");
            }
            AssertSettingsAreValid(project, gitPersistenceSettingsResource);
        }

        public void AssertSettingsAreValid(Project project, GitPersistenceSettingsResource gitPersistenceSettingsResource)
        {
            var errors = new List<string>();
            // No rule short-circuits the others, so every problem is reported at once; a rule's
            // errors are kept only when it returns false, and an empty rule set never throws.
            foreach (var validationRule in validationRules)
            {
                if (!validationRule.IsValid(project, gitPersistenceSettingsResource, out var newErrors))
                    errors.AddRange(newErrors);
            }

            if (errors.Any())
                throw new AggregateDomainException(errors.ToArray(), null);
        }
    }
}
