/*
 * Applies an incoming runbook process resource to a stored runbook process and gathers the
 * validation errors into one result. The version bump and the auto-heal both happen only on the
 * database path, which is when the persistence settings are not Git settings or do not report
 * runbooks in Git. Errors come from three places, in this order: the updated-process validator,
 * the process template step validator, and the process's own validation result. That last one is
 * read after the auto-heal step.
 */
using FluentValidation.Results;
using JetBrains.Annotations;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ProcessTemplates;

namespace Octopus.Core.Features.Projects.Updaters;

[UsedImplicitly]
public class RunbookProcessUpdaterAndValidator : IRunbookProcessUpdaterAndValidator
{
    readonly ProcessAutoHealer processAutoHealer;
    readonly RunbookProcessUpdater processUpdater;
    readonly UpdatedRunbookProcessValidator processValidator;
    readonly ProcessTemplateStepValidator processTemplateStepValidator;

    public RunbookProcessUpdaterAndValidator(ProcessAutoHealer processAutoHealer,
        RunbookProcessUpdater processUpdater,
        UpdatedRunbookProcessValidator processValidator,
        ProcessTemplateStepValidator processTemplateStepValidator)
    {
        this.processAutoHealer = processAutoHealer;
        this.processUpdater = processUpdater;
        this.processValidator = processValidator;
        this.processTemplateStepValidator = processTemplateStepValidator;
    }

    public async Task<ValidationResult> UpdateAndValidate(RunbookProcess process, RunbookProcessV2Resource resource, ProjectReference projectReference, Runbook runbook, CancellationToken cancellationToken)
    {
        //Only increment version when saving against database
        if (projectReference.Project.PersistenceSettings is not GitPersistenceSettings
            {
                // The pattern matches only Git settings whose ConversionState has RunbooksAreInGit
                // set to true. Non-Git settings, Git settings with false, and a null
                // ConversionState all take the database path. For example, a Git project whose
                // runbooks are still stored in the database gets a version increment.
                ConversionState.RunbooksAreInGit: true
            })
            process.IncrementVersion();

        // The updater receives the same process instance that was just version-bumped, along with
        // the owning project and runbook.
        var updatedProcess = await processUpdater.UpdateProcess(process, resource, projectReference.Project, runbook, cancellationToken);
        // This ValidationResult becomes the accumulator that every later step appends to and that
        // the method returns.
        var validationResult = processValidator.ValidateUpdatedProcess(projectReference, updatedProcess, process);

        var processTemplateValidationResult = await processTemplateStepValidator.Validate(process, cancellationToken);
        validationResult.Errors.AddRange(processTemplateValidationResult.Errors);

        // Auto-heal runs whenever the process is saved against the database, matching the
        // version increment above.
        if (projectReference.Project.PersistenceSettings is not GitPersistenceSettings
            {
                ConversionState.RunbooksAreInGit: true
            })
            processAutoHealer.AutoHealProcess(process);

        // This is read after the auto-heal step, so on the database path it reflects the process
        // as it stands once healing has run.
        validationResult.Errors.AddRange(process.ValidationResult.Errors);

        return validationResult;
    }
}
