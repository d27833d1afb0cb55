/*
 * Applies a runbook process update and gathers the validation errors from it into one result. The
 * process is changed in place, and errors are collected into the returned result rather than
 * thrown.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using Octopus.Core.Model;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Model.Projects.Updaters;

public class RunbookProcessUpdaterAndValidator : IRunbookProcessUpdaterAndValidator
{
    readonly ProcessAutoHealer processAutoHealer;
    readonly RunbookProcessUpdater processUpdater;
    readonly UpdatedRunbookProcessValidator processValidator;
    readonly ProcessTemplateStepValidator processTemplateStepValidator;

    public RunbookProcessUpdaterAndValidator(
        ProcessAutoHealer processAutoHealer,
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
        // The version is bumped for every project except Git-backed ones whose runbooks are
        // already stored in Git.
        if(projectReference.Project.PersistenceSettings is not GitPersistenceSettings { ConversionState: { RunbooksAreInGit: true }})
        {
            process.IncrementVersion();    
        }
        
        var oldProcess = await processUpdater.UpdateProcess(process, resource, projectReference.Project, runbook, cancellationToken);
        // Validation compares the pre-update copy with the mutated process; template step errors
        // are then appended to the same result.
        var result = processValidator.ValidateUpdatedProcess(projectReference, oldProcess, process);
        var templateStepValidationResult = await processTemplateStepValidator.Validate(process, cancellationToken);
        result.Errors.AddRange(templateStepValidationResult.Errors);

        // Auto-healing uses a broader test than the version bump: a Git project with
        // RunbooksAreInGit false still gets a version increment but no healing.
        if (projectReference.Project.PersistenceSettings is not GitPersistenceSettings)
        {
            processAutoHealer.AutoHealProcess(process);
        }

        // The process's own ValidationResult is read after any healing and must be set by then,
        // since it is dereferenced without a check.
        result.Errors.AddRange(process.ValidationResult!.Errors);
        return result;
    }
}
