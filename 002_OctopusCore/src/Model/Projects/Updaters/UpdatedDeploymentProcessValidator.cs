/*
 * Validates a deployment process update by appending the failures of several checks to the
 * ValidationResult from the document validator. ValidateUpdatedProcess runs these checks in order:
 * document validation, element name changes, sensitive values, step-change validators over V1
 * actions, resolved validators over template-expanded actions, and the process template license
 * check. No check stops the others, so the caller sees every failure at once.
 * ValidateResolvedStepChanges is public and can also be called on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects.Updaters
{
    public class UpdatedDeploymentProcessValidator
    {
    readonly IDocumentValidator<DeploymentProcess> processValidator;
    /// <summary>
    /// Both validator collections are filled from the registrations in
    /// UpdatedActionsValidatorModule.
    /// </summary>
    readonly ICollection<IUpdatedActionsValidator> actionValidators;
    readonly ICollection<IResolvedUpdatedActionsValidator> resolvedActionValidators;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;
    
    public UpdatedDeploymentProcessValidator(IDocumentValidator<DeploymentProcess> processValidator,
        ICollection<IUpdatedActionsValidator> actionValidators,
        ICollection<IResolvedUpdatedActionsValidator> resolvedActionValidators,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
        IProcessTemplateStepExpander processTemplateStepExpander)
    {
        this.processValidator = processValidator;
        this.actionValidators = actionValidators;
        this.resolvedActionValidators = resolvedActionValidators;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        this.processTemplateStepExpander = processTemplateStepExpander;
    }
    
    public async Task<ValidationResult> ValidateUpdatedProcess(ProjectReference projectReference,
        DeploymentProcess originalProcess,
        DeploymentProcess updatedDeploymentProcess,
        CancellationToken cancellationToken)
    {
        var documentValidationResult = await processValidator.ValidateAsync(updatedDeploymentProcess, cancellationToken);
        // Compares the ordered process elements of the original process with those of the updated
        // process.
        var processElementNameValidationResult = new ProcessElementNameChangesValidator().Validate(originalProcess.GetOrderedProcessElements(), updatedDeploymentProcess.GetOrderedProcessElements());
        
        documentValidationResult.Errors.AddRange(processElementNameValidationResult);
        
        // Runs for every deployment process update, whereas the runbook validator calls it only
        // when runbooks are kept in Git.
        var noSensitiveValuesInVersionedProcessValidationResult = updatedDeploymentProcess.ValidateNoSensitiveValuesInVersionControlledProcess(projectReference);
        documentValidationResult.Errors.AddRange(noSensitiveValuesInVersionedProcessValidationResult);
        
        // Both action arrays are built once and shared by every step-change validator.
        var originalActions = originalProcess.GetAllV1Actions().ToArray();
        var newActions = updatedDeploymentProcess.GetAllV1Actions().ToArray();
        
        var actionValidationResult = ValidateStepChanges(projectReference, originalActions, newActions);
        documentValidationResult.Errors.AddRange(actionValidationResult);

        // This check takes whole processes because it expands process templates before comparing
        // actions.
        var resolvedActionValidationResult = await ValidateResolvedStepChanges(projectReference, originalProcess, updatedDeploymentProcess, cancellationToken);
        documentValidationResult.Errors.AddRange(resolvedActionValidationResult);

        var processTemplatesLicenseValidationResult = ProcessTemplatesLicenseCheckValidator.Validate(
            originalProcess.ProcessTemplateUsages,
            updatedDeploymentProcess.ProcessTemplateUsages,
            processTemplatesLicenseChecker);

        documentValidationResult.Errors.AddRange(processTemplatesLicenseValidationResult);

        return documentValidationResult;
    }

    private IEnumerable<ValidationFailure> ValidateStepChanges(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var validationErrors = new List<ValidationFailure>();

        // Failures are concatenated per validator in the collection's order.
        var allValidationFailures = actionValidators.SelectMany(validator =>validator.Validate(projectReference, originalActions, newActions)).ToList();

        validationErrors.AddRange(allValidationFailures);

        return validationErrors.ToArray();
    }

    public async Task<IEnumerable<ValidationFailure>> ValidateResolvedStepChanges(ProjectReference projectReference, DeploymentProcess originalProcess, DeploymentProcess newProcess, CancellationToken cancellationToken = default)
    {
        var results = new List<ValidationFailure>();
        IReadOnlyList<DeploymentAction> originalActions;

        // Only expansion of the original process is guarded. If the original cannot be expanded
        // because a template is unshared or an upgrade constraint is invalid, all resolved checks
        // are skipped and an empty result is returned.
        try
        {
            var expandedProcess = await processTemplateStepExpander.Expand(originalProcess, cancellationToken);
            originalActions = expandedProcess.GetAllResolvedActions().ToArray();
        }
        catch (ProcessTemplateUnsharedException)
        {
            return results;
        }
        catch (InvalidUpgradeConstraintException)
        {
            return results;
        }
        
        // Expansion of the new process is not caught, so any exception from it reaches the caller.
        var expandedNewProcess = await processTemplateStepExpander.Expand(newProcess, cancellationToken);
        var newActions = expandedNewProcess.GetAllResolvedActions().ToArray();

        // Every resolved validator receives the same expanded original and new actions.
        var allValidationFailures = resolvedActionValidators.SelectMany(validator =>validator.Validate(projectReference, originalActions, newActions)).ToList();
        results.AddRange(allValidationFailures);

        return results.ToArray();
    }
}
}
