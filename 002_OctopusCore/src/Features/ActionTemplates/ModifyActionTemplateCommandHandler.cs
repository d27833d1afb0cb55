/*
 * Applies an edit command to a stored custom action template and saves the result as a new
 * version. The command is turned into an ActionTemplateResource, and the polyfill adjusts its
 * package properties using the stored model. StoreCurrentActionTemplate.Run then records the
 * template before anything is changed. After that the resource is mapped onto the loaded model,
 * community-based templates are rejected, and the model's version is incremented. The model is
 * then validated and written back with Update, and the saved model is returned as a resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Mapping;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates;

public class ModifyActionTemplateCommandHandler : IHandleCommand<ModifyActionTemplateCommand, ModifyActionTemplateResponse>
{
    readonly IDocumentValidator<ActionTemplate> validator;
    readonly IAttachmentStore attachmentStore;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IStepPackageInputsMapper stepPackageInputsMapper;
    readonly IActionTemplateResourcePolyfill actionTemplateResourcePolyfill;

    public ModifyActionTemplateCommandHandler(
        IDocumentValidator<ActionTemplate> validator,
        IOctopusQueryExecutor queryExecutor,
        IAttachmentStore attachmentStore,
        IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IStepPackageInputsMapper stepPackageInputsMapper,
        IActionTemplateResourcePolyfill actionTemplateResourcePolyfill)
    {
        this.validator = validator;
        this.attachmentStore = attachmentStore;
        this.queryExecutor = queryExecutor;
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.stepPackageInputsMapper = stepPackageInputsMapper;
        this.actionTemplateResourcePolyfill = actionTemplateResourcePolyfill;
    }

    public async Task<ModifyActionTemplateResponse> Handle(ModifyActionTemplateCommand command, CancellationToken cancellationToken)
    {
        var model = await actionTemplateDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        var resource = MapCommandToResource(command);

        actionTemplateResourcePolyfill.PolyfillPackageProperties(resource, model);

        // This runs before MapActionTemplateResourceToExistingModel so that it receives the
        // template as it was before this edit; running it later would record the edited state
        // instead.
        await StoreCurrentActionTemplate.Run(model, queryExecutor, attachmentStore, cancellationToken);

        await MapActionTemplateResourceToExistingModel(resource, model, cancellationToken);

        // This check comes after mapping but throws before IncrementVersion, validation and
        // Update.
        if (model.IsBasedOnCommunityTemplate())
            throw new DomainException("Only custom templates can be directly updated");

        // The version is incremented before validation, so the validator sees the new version
        // number.
        model.IncrementVersion();

        var validationResult = await validator.ValidateAsync(model, cancellationToken);

        // On failure nothing below runs, so the document store's Update is skipped.
        if (!validationResult.IsValid) throw new DomainValidationException(validationResult);

        await actionTemplateDocumentStore.Update(model, cancellationToken);

        return new ModifyActionTemplateResponse(model.ToActionTemplateResource());
    }

    /// <summary>
    /// Builds a resource from the command. Null Packages and GitDependencies become empty
    /// collections, so ChangePackages and ChangeGitDependencies receive empty collections instead
    /// of being skipped. Null Parameters or Properties simply add nothing.
    /// </summary>
    static ActionTemplateResource MapCommandToResource(ModifyActionTemplateCommand command)
    {
        var resource = new ActionTemplateResource
        {
            Name = command.Name,
            Description = command.Description.TrimAndVerifyLengthLessThan(10240),
            Packages = command.Packages ?? new PackageReferenceCollectionResource(),
            GitDependencies = command.GitDependencies ?? new GitDependencyCollectionResource(),
            StepPackageVersion = command.StepPackageVersion,
            Inputs = command.Inputs,
            SpaceId = command.SpaceId
        };

        if (command.Parameters != null)
            resource.Parameters.AddRange(command.Parameters);
        if (command.Properties != null)
            resource.Properties.AddRange(command.Properties);
        return resource;
    }

    /// <summary>
    /// Copies the name, description, packages and Git dependencies straight from the resource.
    /// Parameters are merged with the existing ones through ActionTemplateParameterHelper, and
    /// properties are written through PropertyValueMapping against the target's current values.
    /// </summary>
    async Task MapActionTemplateResourceToExistingModel(ActionTemplateResource source, ActionTemplate target, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        target.ChangeName(source.Name);
        target.ChangeDescription(source.Description);
        target.ChangePackages(source.Packages.ToPackageReferenceCollection());

        // GitDependencies needs no null check here: MapCommandToResource turns a null collection
        // from the command into an empty one.
        var gitDependencies = source.GitDependencies.Select(gr => gr.ToGitDependency());

        target.ChangeGitDependencies(new GitDependencyCollection(gitDependencies));

        var parameters = ActionTemplateParameterHelper.MapAndMergeParameters(target.Parameters, source.Parameters);
        target.ChangeParameters(parameters);

        var properties = PropertyValueMapping.WriteProperties(source.Properties, target.Properties).ToArray();
        target.ChangeProperties(properties);

        // When the resource comes from a step package, its Inputs are assumed to be non-null. If
        // the target was already a step package with inputs and a version, the mapper converts the
        // new inputs using the target's stored step package id, its version and its existing
        // inputs; otherwise the new inputs are stored as given.
        if (source.IsFromStepPackage())
        {
            var inputs = new StepPackageInputs(source.Inputs!.Value);
            target.ChangeStepPackageInfo(source.StepPackageVersion,
                target != null && target.Inputs != null && target.StepPackageVersion != null && target.IsFromStepPackage()
                    ? stepPackageInputsMapper.Map(target.StepPackageId!, target.StepPackageVersion!, inputs, target.Inputs)
                    : inputs);
        }
        else if (target.IsFromStepPackage())
        {
            target.RemoveStepPackageInfo();
        }
    }
}
