/*
 * Validates a runbook process update synchronously by extending the document validator's result
 * with element name-change failures, sensitive-value failures and process template license
 * failures. It runs no step-change or resolved validators, so channel, versioning and release
 * creation rules are not checked for runbooks.
 */
using System.Collections.Generic;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Model.Projects.Updaters
{
    public class UpdatedRunbookProcessValidator
    {
    readonly IDocumentValidator<RunbookProcess> processValidator;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public UpdatedRunbookProcessValidator(IDocumentValidator<RunbookProcess> processValidator, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.processValidator = processValidator;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public ValidationResult ValidateUpdatedProcess(ProjectReference projectReference, RunbookProcess originalProcess, RunbookProcess updatedProcess)
    {
        // The synchronous Validate is used here, unlike the async call in the deployment
        // validator.
        var validateUpdatedProcess = processValidator.Validate(updatedProcess);

        var processElementNameValidationResult = new ProcessElementNameChangesValidator().Validate(originalProcess.GetOrderedProcessElements(), updatedProcess.GetOrderedProcessElements());
        validateUpdatedProcess.Errors.AddRange(processElementNameValidationResult);

        // Sensitive values are checked only when the project's persistence settings keep runbooks
        // in Git.
        if (projectReference.Project.PersistenceSettings.HasRunbooksInGit())
        {
            var noSensitiveValuesInVersionedProcessValidationResult = updatedProcess.ValidateNoSensitiveValuesInVersionControlledProcess(projectReference);
            validateUpdatedProcess.Errors.AddRange(noSensitiveValuesInVersionedProcessValidationResult);
        }

        // License check compares template usages before and after the update.
        var processTemplateUsageValidationResults = ProcessTemplatesLicenseCheckValidator.Validate(
            originalProcess.ProcessTemplateUsages,
            updatedProcess.ProcessTemplateUsages,
            processTemplatesLicenseChecker);

        validateUpdatedProcess.Errors.AddRange(processTemplateUsageValidationResults);

        return validateUpdatedProcess;
    }
}
}
