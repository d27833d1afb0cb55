/*
 * Runs a deployment process update and gathers every validation error into one result. For
 * projects stored in the database it bumps the version first, then the update is applied. The
 * old-versus-new change and the process template steps are then validated. Database-stored
 * projects are auto-healed, and the process's own validation errors are appended last.
 * Git-persisted projects skip both the version increment and auto-healing.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters
{
    public class DeploymentProcessUpdaterAndValidator
    {
        private readonly ProcessAutoHealer processAutoHealer;
        private readonly DeploymentProcessUpdater processUpdater;
        private readonly UpdatedDeploymentProcessValidator processValidator;
        private readonly ProcessTemplateStepValidator processTemplateStepValidator;

        public DeploymentProcessUpdaterAndValidator(ProcessAutoHealer processAutoHealer,
            DeploymentProcessUpdater processUpdater,
            UpdatedDeploymentProcessValidator processValidator,
            ProcessTemplateStepValidator processTemplateStepValidator)
        {
            this.processAutoHealer = processAutoHealer;
            this.processUpdater = processUpdater;
            this.processValidator = processValidator;
            this.processTemplateStepValidator = processTemplateStepValidator;
        }

        public async Task<ValidationResult> UpdateAndValidate(DeploymentProcess process, DeploymentProcessV2Resource resource, ProjectReference projectReference, CancellationToken cancellationToken)
        {
            if (projectReference.Project.PersistenceSettings is not GitPersistenceSettings)
            {
                // Incremented before UpdateProcess, so the old clone it returns already carries
                // the new number; a process at version 5 yields both an old and a current copy at
                // version 6.
                process.IncrementVersion();
            }

            var oldProcess = await processUpdater.UpdateProcess(process, resource, projectReference.Project, cancellationToken);

            var validationResult = await processValidator.ValidateUpdatedProcess(projectReference, oldProcess, process, cancellationToken);
            var processTemplateStepValidationResult = await processTemplateStepValidator.Validate(process, cancellationToken);
            
            // Template step errors are merged into the updater validator's result, which becomes
            // the single returned result.
            validationResult.Errors.AddRange(processTemplateStepValidationResult.Errors);
            
            if (projectReference.Project.PersistenceSettings is not GitPersistenceSettings)
            {
                // Healing runs after both validations, so those validators see the process as the
                // caller submitted it.
                processAutoHealer.AutoHealProcess(process);
            }

            // Read after auto-healing, so the process's own errors reflect its healed state rather
            // than the submitted one.
            validationResult.Errors.AddRange(process.ValidationResult.Errors);
            return validationResult;
        }
    }
}
