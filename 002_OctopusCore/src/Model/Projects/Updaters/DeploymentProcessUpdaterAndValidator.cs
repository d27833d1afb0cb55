/*
 * Runs a process edit end to end: bumps the version, applies the resource through the updater,
 * validates the result against the pre-edit clone and against process templates, then auto-heals.
 * For database-persisted projects only, the version bump and healing happen. Errors from all three
 * sources are merged into the first validation result, which is returned.
 */
using FluentValidation.Results;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters;

public class DeploymentProcessUpdaterAndValidator
{
    readonly ProcessAutoHealer processAutoHealer;
    readonly DeploymentProcessUpdater processUpdater;
    readonly UpdatedDeploymentProcessValidator processValidator;
    readonly ProcessTemplateStepValidator processTemplateStepValidator;

    public DeploymentProcessUpdaterAndValidator(ProcessAutoHealer processAutoHealer, DeploymentProcessUpdater processUpdater, UpdatedDeploymentProcessValidator processValidator, ProcessTemplateStepValidator processTemplateStepValidator)
    {
        this.processAutoHealer = processAutoHealer;
        this.processUpdater = processUpdater;
        this.processValidator = processValidator;
        this.processTemplateStepValidator = processTemplateStepValidator;
    }

    public async Task<ValidationResult> UpdateAndValidate(DeploymentProcess process, DeploymentProcessV2Resource resource, ProjectReference projectReference, CancellationToken cancellationToken)
    {
        // The version is raised before the update so validation sees the new version.
        if (!(projectReference.Project.PersistenceSettings is GitPersistenceSettings)) process.IncrementVersion();

        var oldProcess = await processUpdater.UpdateProcess(process, resource, projectReference.Project, cancellationToken);

        var result = await processValidator.ValidateUpdatedProcess(projectReference, oldProcess, process, cancellationToken);
        var result2 = await processTemplateStepValidator.Validate(process, cancellationToken);
        // Template-step errors are appended to the same result rather than returned separately.
        result.Errors.AddRange(result2.Errors);

        if (!(projectReference.Project.PersistenceSettings is GitPersistenceSettings)) processAutoHealer.AutoHealProcess(process);

        // Validate the updates after healing, for example, remove invalid references to packages that have been removed in a step
        result.Errors.AddRange(process.ValidationResult.Errors);

        return result;
    }
}
