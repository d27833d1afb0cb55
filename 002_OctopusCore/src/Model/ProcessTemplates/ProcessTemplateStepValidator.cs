/*
 * Checks that each process template usage in a process supplies a value for every template
 * parameter that needs one. Validate requires the process to have a space. It loads the step
 * references for the process, works out whether worker pools exist and whether the owning project
 * allows untenanted deployments, and passes both facts as a validation context to
 * ValidateProcessTemplateUsages. That static method collects every missing-value failure and
 * throws them together as a DomainValidationException. Validate catches only that exception type
 * and returns its result as data, so other DomainExceptions, such as the missing-space one, still
 * reach the caller.
 */
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.ProcessTemplates;

public class ProcessTemplateStepValidator
{
    readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
    readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
    readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Projects.Project, string> projectDocumentStore;
    readonly IProcessTemplateVersionLoader processTemplateVersionLoader;
    public ProcessTemplateStepValidator(
        IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
        IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
        IReadOnlyDocumentStore<global::Octopus.Core.Model.Projects.Project, string> projectDocumentStore,
        IProcessTemplateVersionLoader processTemplateVersionLoader)
    {
        this.workerDocumentStore = workerDocumentStore;
        this.workerPoolDocumentStore = workerPoolDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.processTemplateVersionLoader = processTemplateVersionLoader;
    }

    /// <summary>
    /// An empty ValidationResult means valid; failures come back only through the caught
    /// DomainValidationException.
    /// </summary>
    public async Task<ValidationResult> Validate(IProcess process, CancellationToken cancellationToken)
    {
        try
        {
            // This check happens before any loading, because the space id is needed to load step
            // references.
            if (process.SpaceId == null)
            {
                throw new DomainException("Process template steps should not exist outside a space.");
            }

            var processTemplateStepReferences = await processTemplateVersionLoader.LoadProcessTemplateStepReferences(process, process.SpaceId, cancellationToken);

            var workerPoolsAvailable = await TemplateParameterValidation.IsWorkerPoolsAvailable(workerDocumentStore, workerPoolDocumentStore, cancellationToken);
            var canBeUntenanted = await CanBeUntenanted(process.GetProjectId().Value, cancellationToken);

            var validationContext = new TemplateParameterValidationContext(workerPoolsAvailable, canBeUntenanted);
            ValidateProcessTemplateUsages(process.ProcessTemplateUsages, processTemplateStepReferences, validationContext);
            return new ValidationResult();
        }
        catch (DomainValidationException ex)
        {
            return ex.Result;
        }
    }

    /// <summary>
    /// Only a project found in Tenanted mode returns false; a project id that matches nothing
    /// counts as able to be untenanted.
    /// </summary>
    async Task<bool> CanBeUntenanted(string projectId, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.AsUserWithAllPermissions().Query().SingleOrDefaultAsync(p => p.Id == projectId, cancellationToken);
        return project is null || project.TenantedDeploymentMode != TenantedDeploymentMode.Tenanted;
    }

    /// <summary>
    /// Public and static so it can run outside Validate. ptuIndex replaces the loop index in error
    /// paths: validating a one-item list with ptuIndex 3 reports "ProcessTemplateUsages[3].X"
    /// rather than "[0].X".
    /// </summary>
    public static void ValidateProcessTemplateUsages(
        IReadOnlyList<ProcessTemplateUsage> processTemplateUsages,
        List<ProcessTemplateStepReference> processTemplateStepReferences,
        TemplateParameterValidationContext validationContext,
        bool arePackageParametersReferencingOtherParameters = false,
        int? ptuIndex = null)
    {
        var validationResult = new ValidationResult();
        foreach (var (ptu, i) in processTemplateUsages.Select((s, i) => (s, i)))
        {
            // Single throws if a usage id matches no reference or several, and Validate does not
            // catch that exception.
            var processTemplateStepReference = processTemplateStepReferences.Single(p => p.ProcessTemplateStep.Id == ptu.Id);
            // A parameter is reported only if the context says it needs a value and this usage
            // gives it none; optional parameters are judged through RequiresValue.
            var parametersMissingValues = processTemplateStepReference
                .ProcessTemplateVersion
                .ProcessTemplate
                .Parameters
                .Where(p => TemplateParameterValidation.RequiresValue(p, validationContext, p.IsOptional) 
                            && TemplateParameterValidation.HasNoValue(p, ptu, arePackageParametersReferencingOtherParameters));
            foreach (var parameter in parametersMissingValues)
            {
                // For the second usage, named "Deploy", and parameter "Url", the path is
                // "ProcessTemplateUsages[1].Url" and the message names both.
                var propertyName = $"ProcessTemplateUsages[{ptuIndex ?? i}].{parameter.Name}";
                var errorMessage = $"Parameter '{parameter.Name}' in step '{ptu.Name}' is required";
                validationResult.Errors.Add(new ValidationFailure(propertyName, errorMessage));
            }
        }
        
        // The throw comes only after every usage is checked, so one call reports all missing
        // parameters at once.
        if (validationResult.Errors.Any())
        {
            throw new DomainValidationException(validationResult);
        }
    }
}
