/*
 * Checks that a project built from a template has a value for every template parameter that needs
 * one, and throws if any is missing. Validate loads the project's stored templated values, which
 * may be absent, and builds a validation context from worker pool availability and whether the
 * project may deploy untenanted. It then hands the template's parameters to ValidateParameters.
 * That method collects one failure per parameter that needs a value but has none, and throws them
 * together. Nothing is returned on success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ProjectTemplateParameterValidator
    {
        readonly IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore;
        readonly IReadOnlyDocumentStore<Model.WorkerPools.WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore;

        public ProjectTemplateParameterValidator(
            IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerDocumentStore,
            IReadOnlyDocumentStore<Model.WorkerPools.WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
        }
        
        public async Task Validate(ProjectReference projectReference, ProjectTemplateVersion projectTemplateVersion, CancellationToken cancellationToken)
        {
            // GetOrNullAsync yields null when the project has no stored values; the null is passed
            // on unchanged rather than treated as an error here.
            var templatedProjectValues = await templatedProjectValuesDocumentStore.GetOrNullAsync(projectReference.TemplatedProjectValuesId, cancellationToken);
            // The context is built before any parameter is checked, so RequiresValue judges every
            // parameter against the same two facts.
            var validationContext = new TemplateParameterValidationContext(
                await TemplateParameterValidation.IsWorkerPoolsAvailable(workerDocumentStore, workerPoolDocumentStore, cancellationToken), 
                CanBeUntenanted(projectReference.Project));
            
            ValidateParameters(projectTemplateVersion.ProjectTemplate.Parameters, templatedProjectValues, validationContext);
        }
        /// <summary>
        /// True for every mode except Tenanted, so a project that allows both tenanted and
        /// untenanted deployments counts as untenanted-capable.
        /// </summary>
        static bool CanBeUntenanted(Project project)
        {
            return project.TenantedDeploymentMode != Octopus.Core.Model.Tenants.TenantedDeploymentMode.Tenanted;
        }

        static void ValidateParameters(IReadOnlyList<ProjectTemplateParameter> parameters, TemplatedProjectValues? templatedProjectValues,
            TemplateParameterValidationContext validationContext)
        {
            var validationResult = new FluentValidation.Results.ValidationResult();

            // A parameter fails only when it both requires a value and lacks one; the &&
            // short-circuits, so HasNoValue is skipped for parameters that need no value.
            foreach(var parameter in parameters.Where(p => TemplateParameterValidation.RequiresValue(p, validationContext) && TemplateParameterValidation.HasNoValue(p, templatedProjectValues)) )
            {
                // For a parameter named "Region" this gives "ProjectTemplateParameters.Region".
                var propertyName = "ProjectTemplateParameters." + parameter.Name;
                var errorMessage = $"Parameter '{parameter.Name}' is required";
                validationResult.Errors.Add(new FluentValidation.Results.ValidationFailure(propertyName, errorMessage));
            }

            // Every failure is gathered before throwing, so the caller sees all missing parameters
            // at once; with no failures the method returns normally.
            if (validationResult.Errors.Any()) throw new Octopus.Core.Model.Exceptions.DomainValidationException(validationResult);
        }
    }
}
