/*
 * Validates an updated runbook process by appending failures to the document validator's result.
 * It checks element name changes between the old and new process, sensitive values when the
 * project keeps runbooks in Git, and process template licensing. It runs synchronously and applies
 * no step-level validators.
 */
using FluentValidation.Results;
using JetBrains.Annotations;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Projects.Updaters;

[UsedImplicitly]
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
        // This synchronous result collects the later failures and is the one returned.
        var documentValidationResult = processValidator.Validate(updatedProcess);
        var processElementNameChangesValidator = new ProcessElementNameChangesValidator();
        var processElementValidationErrors = processElementNameChangesValidator.Validate(originalProcess.GetOrderedProcessElements(), updatedProcess.GetOrderedProcessElements());
        documentValidationResult.Errors.AddRange(processElementValidationErrors);

        // Only runbooks kept in Git get the sensitive-value check; runbooks stored in the database
        // skip it.
        if (projectReference.Project.PersistenceSettings.HasRunbooksInGit())
        {
            var processTemplateUsageValidationErrors = updatedProcess.ValidateNoSensitiveValuesInVersionControlledProcess(projectReference);
            documentValidationResult.Errors.AddRange(processTemplateUsageValidationErrors);
        }

        // Template usages before and after are both passed in, so licensing is checked against the
        // change.
        var templateLicenseValidationErrors = ProcessTemplatesLicenseCheckValidator.Validate(originalProcess.ProcessTemplateUsages, updatedProcess.ProcessTemplateUsages, processTemplatesLicenseChecker);
        documentValidationResult.Errors.AddRange(templateLicenseValidationErrors);


        return documentValidationResult;
    }
}
