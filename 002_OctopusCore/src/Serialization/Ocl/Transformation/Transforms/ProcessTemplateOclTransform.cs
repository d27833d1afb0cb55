/*
 * Converts process templates to and from OCL. Writing dehydrates steps and sensitive parameters,
 * replaces action ID references in action properties with slugs, and then serializes. Reading
 * takes the ID and slug from the lowercased file name, hydrates steps and then sensitive
 * parameters, and finally validates the whole template. Neither direction checks the context type,
 * and steps are keyed by the context ID.
 */
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Git;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Core.Validation;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

/// <summary>
/// This class is responsible for transforming to and from the OCL document for Process Templates.
/// </summary>
public class ProcessTemplateOclTransform : IOclTransform<ProcessTemplate>
{
    readonly IOclSerializer oclSerializer;
    readonly IStepsHydrator stepsHydrator;
    readonly ISensitiveParameterHydrator sensitiveParameterHydrator;
    private readonly IDocumentValidator<ProcessTemplate> processTemplateValidator;

    public ProcessTemplateOclTransform(
        IOclSerializer oclSerializer,
        IStepsHydrator stepsHydrator,
        ISensitiveParameterHydrator sensitiveParameterHydrator,
        IDocumentValidator<ProcessTemplate> processTemplateValidator)
    {
        this.oclSerializer = oclSerializer;
        this.stepsHydrator = stepsHydrator;
        this.sensitiveParameterHydrator = sensitiveParameterHydrator;
        this.processTemplateValidator = processTemplateValidator;
    }

    public async Task<string> TransformToOcl(ProcessTemplate model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        // Dehydration and the slug rewrite both run before serialization, so the OCL reflects
        // their changes. The rewrite alters the caller's action properties in place.
        await stepsHydrator.DehydrateSteps(model, context.Id, cancellationToken);
        await sensitiveParameterHydrator.DehydrateParameters(model, cancellationToken);

        // Patch older bug that used action ID instead of the slug
        ActionIdPolyfillHelper.PolyfillActionIdsWithSlugs(model.AllActions);

        return oclSerializer.Serialize(model);
    }

    public async Task<ProcessTemplate> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        var slug = fileInfo.BareName.ToLower();
        var processTemplate = oclSerializer.Deserialize<ProcessTemplate>(ocl);
        processTemplate.SetId(new ProcessTemplateIdentifier(gitRef, slug));
        processTemplate.ChangeSlug(slug);

        await stepsHydrator.HydrateSteps(processTemplate, context.Id, cancellationToken);
        await sensitiveParameterHydrator.HydrateParameters(processTemplate, cancellationToken);

        // Validation runs last so that it sees the fully hydrated template. On failure, every
        // error message is joined with newlines into a single OclFileException. That exception
        // names the file and wraps an OclException that names the slug.
        var validationResult = await processTemplateValidator.ValidateAsync(processTemplate, cancellationToken);
        if (validationResult.IsValid == false)
        {
            throw new OclFileException(
                string.Join("\n", validationResult.Errors.Select(e => e.ErrorMessage)),
                fileInfo.Name,
                new OclException($"Failed to load process template '{slug}' due to validation errors."));
        }

        return processTemplate;
    }
}
