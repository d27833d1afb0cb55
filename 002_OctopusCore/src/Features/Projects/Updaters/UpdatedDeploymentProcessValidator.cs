/*
 * Validates a deployment process update by adding every failure onto the document validator's
 * result. After the document rules it checks, in order: renames of process elements, sensitive
 * values, step rules on the V1 actions, step rules on actions resolved by expanding process
 * templates, and process template licensing. In this document, ReleaseCreationSetupValidator and
 * CreateDeprecatedActionsValidator implement the V1 step interface, while the channel rule
 * validators implement the resolved one. Exceptions from expanding the updated process are not
 * caught here and reach the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using JetBrains.Annotations;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Projects.Updaters;

[UsedImplicitly]
public class UpdatedDeploymentProcessValidator
{
    readonly IDocumentValidator<DeploymentProcess> processValidator;
    /// <summary>
    /// These run against V1 actions taken straight from the processes, before any template
    /// expansion.
    /// </summary>
    readonly ICollection<IUpdatedActionsValidator> actionValidators;
    /// <summary>
    /// These run against actions produced after expanding process templates, so steps contributed
    /// by templates are covered too.
    /// </summary>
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

    public async Task<ValidationResult> ValidateUpdatedProcess(ProjectReference projectReference, DeploymentProcess originalProcess, DeploymentProcess updatedDeploymentProcess, CancellationToken cancellationToken)
    {
        // The document validator's result is the accumulator; each later group of failures is
        // appended to its Errors.
        var documentValidationResult = await processValidator.ValidateAsync(updatedDeploymentProcess, cancellationToken);
        var processElementNameChangesValidator = new ProcessElementNameChangesValidator();
        // Compares the ordered element lists of the old and new process to vet name changes
        // between them.
        var processElementValidationErrors = processElementNameChangesValidator.Validate(originalProcess.GetOrderedProcessElements(), updatedDeploymentProcess.GetOrderedProcessElements());
        documentValidationResult.Errors.AddRange(processElementValidationErrors);

        // Unlike the runbook validator, this runs on every deployment process update without
        // checking the persistence settings.
        var processTemplateUsageValidationErrors = updatedDeploymentProcess.ValidateNoSensitiveValuesInVersionControlledProcess(projectReference);
        documentValidationResult.Errors.AddRange(processTemplateUsageValidationErrors);

        var originalActions = originalProcess.GetAllV1Actions().ToArray();
        var updatedActions = updatedDeploymentProcess.GetAllV1Actions().ToArray();
        // Validate from the latest api version changes, so that V1 responses can still be returned back
        var stepValidationErrors = ValidateStepChanges(projectReference, originalActions, updatedActions);
        documentValidationResult.Errors.AddRange(stepValidationErrors);

        // Both processes are expanded inside this call, so it may throw for the updated process.
        var resolvedStepValidationErrors = await ValidateResolvedStepChanges(projectReference, originalProcess, updatedDeploymentProcess, cancellationToken);
        documentValidationResult.Errors.AddRange(resolvedStepValidationErrors);

        // Both template usage lists are passed in, so licensing is judged on what the update
        // changes.
        var templateLicenseValidationErrors = ProcessTemplatesLicenseCheckValidator.Validate(originalProcess.ProcessTemplateUsages, updatedDeploymentProcess.ProcessTemplateUsages, processTemplatesLicenseChecker);
        documentValidationResult.Errors.AddRange(templateLicenseValidationErrors);

        return documentValidationResult;
    }

    /// <summary>
    /// Concatenates the failures from every registered V1 validator in collection order. An empty
    /// validator collection gives an empty array.
    /// </summary>
    IEnumerable<ValidationFailure> ValidateStepChanges(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var allErrors = new List<ValidationFailure>();

        var flattenedErrors = actionValidators.SelectMany(validator => validator.Validate(projectReference, originalActions, newActions)).ToList();

        allErrors.AddRange(flattenedErrors);

        return allErrors.ToArray();
    }

    /// <summary>
    /// The original process is expanded first. If that throws ProcessTemplateUnsharedException or
    /// InvalidUpgradeConstraintException, the method returns no failures and skips every resolved
    /// validator. Only after that is the new process expanded, with no catch around it.
    /// </summary>
    public async Task<IEnumerable<ValidationFailure>> ValidateResolvedStepChanges(ProjectReference projectReference, DeploymentProcess originalProcess, DeploymentProcess newProcess, CancellationToken cancellationToken = default)
    {
        var results = new List<ValidationFailure>();
        IReadOnlyList<DeploymentAction> originalActions;
        try
        {
            var expandedOriginalDeploymentProcess = await processTemplateStepExpander.Expand(originalProcess, cancellationToken);
            originalActions = expandedOriginalDeploymentProcess.GetAllResolvedActions().ToArray();
        }
        catch (ProcessTemplateUnsharedException)
        {
            // If original process already contains unshared steps, we cannot really validate the process changes
            // We assume that user is updating the process and fixing the issue (ie. sharing the step template)
            return results;
        }
        catch (InvalidUpgradeConstraintException)
        {
            // If original process already contains invalid upgrade constraints, we cannot really validate the process changes
            // We assume that user is updating the process and fixing the issue (ie. update the upgrade constraint)
            return results;
        }

        var expandedNewDeploymentProcess = await processTemplateStepExpander.Expand(newProcess, cancellationToken);
        // This will throw a ProcessTemplateUnsharedException if the unshared step template is added for the first time or
        // InvalidUpgradeConstraintException when adding an invalid upgrade constraint
        var newActions = expandedNewDeploymentProcess.GetAllResolvedActions().ToArray();

        var allErrors = new List<ValidationFailure>();

        // Every resolved validator sees the same original and new resolved arrays, and its
        // failures are appended in order.
        var flattenedErrors = resolvedActionValidators.SelectMany(validator => validator.Validate(projectReference, originalActions, newActions)).ToList();

        allErrors.AddRange(flattenedErrors);

        results.AddRange(allErrors);

        return results.ToArray();
    }
}
