/*
 * Creates a step template from a create command. The command is first copied into an
 * ActionTemplateResource, and the polyfill then fixes up its package properties and deprecated
 * ones. The package feed check runs next and throws ArgumentException on failure. The resource is
 * then mapped to an ActionTemplate with a newly allocated id and validated, and a failure throws
 * DomainValidationException. Only a valid model is added to the store and returned as a resource.
 * The file also defines DeploymentActionToUpdate, a holder pairing an action with its project,
 * channels and process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Mapping.Mappings.ActionTemplateMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates;

public class CreateActionTemplateCommandHandler : IHandleCommand<CreateActionTemplateCommand, CreateActionTemplateResponse>
{
    readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IActionTemplateResourcePolyfill actionTemplateResourcePolyfill;
    readonly IActionTemplateResourceValidator actionTemplateResourceValidator;
    readonly IDocumentValidator<ActionTemplate> actionTemplateValidator;
    readonly IStepPackageInputsMapper stepPackageInputsMapper;

    public CreateActionTemplateCommandHandler(
        IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IActionTemplateResourcePolyfill actionTemplateResourcePolyfill,
        IActionTemplateResourceValidator actionTemplateResourceValidator,
        IDocumentValidator<ActionTemplate> actionTemplateValidator,
        IStepPackageInputsMapper stepPackageInputsMapper)
    {
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.actionTemplateResourcePolyfill = actionTemplateResourcePolyfill;
        this.actionTemplateResourceValidator = actionTemplateResourceValidator;
        this.actionTemplateValidator = actionTemplateValidator;
        this.stepPackageInputsMapper = stepPackageInputsMapper;
    }

    public async Task<CreateActionTemplateResponse> Handle(CreateActionTemplateCommand command, CancellationToken cancellationToken)
    {
        // The polyfill and feed check work on the resource, so the mapping must happen before
        // them.
        var resource = MapCommandToResource(command);

        // Polyfill the package properties for script and package-type actions
        actionTemplateResourcePolyfill.PolyfillPackageProperties(resource, null);
        // Step templates that were missing auto package properties were given obsolete properties and groups
        // for them. Correct it (hide the latter, and delete the deprecated)
        actionTemplateResourcePolyfill.CorrectStepWithDeprecatedProperties(resource);
        
        // The feed check runs before any id is allocated, so a bad feed fails without using an id.
        var (isValidResult, error) = actionTemplateResourceValidator.PackageFeedMustBeValid(resource);
        if (!isValidResult)
        {
            throw new ArgumentException(error);
        }

        // An id is allocated here even if validation then fails, so failed creates can still use
        // ids.
        var model = await MapActionTemplateResourceToActionTemplate(resource, cancellationToken);
        var result = await actionTemplateValidator.ValidateAsync(model, cancellationToken);
        if (!result.IsValid)
        {
            throw new DomainValidationException(result);
        }

        // Persisting is the last step, so any validation failure above leaves nothing stored.
        await actionTemplateDocumentStore.Add(model, cancellationToken);
        return new CreateActionTemplateResponse(model.ToActionTemplateResource());
    }

    static ActionTemplateResource MapCommandToResource(CreateActionTemplateCommand command)
    {
        // A null Version becomes 0, and Packages becomes an empty collection if null. The
        // description is trimmed and checked against a length limit of 10240 by the extension
        // method.
        var resource = new ActionTemplateResource
        {
            Name = command.Name,
            Description = command.Description.TrimAndVerifyLengthLessThan(10240),
            ActionType = command.ActionType,
            Version = command.Version ?? default(int),
            CommunityActionTemplateId = command.CommunityActionTemplateId != null ? command.CommunityActionTemplateId.Value : null,
            Packages = command.Packages ?? new PackageReferenceCollectionResource(),
            GitDependencies = command.GitDependencies,
            StepPackageVersion = command.StepPackageVersion,
            Inputs = command.Inputs,
            SpaceId = command.SpaceId
        };

        // Null parameter and property lists are skipped, leaving the resource's own collections as
        // they are.
        if (command.Parameters != null)
        {
            resource.Parameters.AddRange(command.Parameters);
        }

        if (command.Properties != null)
        {
            resource.Properties.AddRange(command.Properties);
        }

        return resource;
    }

    async Task<ActionTemplate> MapActionTemplateResourceToActionTemplate(ActionTemplateResource source, CancellationToken cancellationToken)
    {
        // The id is allocated before the model is built because the ActionTemplate constructor
        // needs it.
        var preAssignedId = await actionTemplateDocumentStore.AllocateId(cancellationToken);

        var destination = new ActionTemplate(source.SpaceId, preAssignedId.ToActionTemplateId(), source.Name, source.ActionType);
        destination.ChangeDescription(source.Description);
        destination.ChangePackages(source.Packages.ToPackageReferenceCollection());
        // Git dependencies are set only when supplied, so null leaves whatever the constructor
        // gave.
        if (source.GitDependencies != null)
        {
            var gitDependencies = source.GitDependencies.Select(gr => gr.ToGitDependency());
            destination.ChangeGitDependencies(new GitDependencyCollection(gitDependencies));
        }

        var commandParameters = source.Parameters.Select(ActionTemplateParameterHelper.ResourceToModel);
        destination.ChangeParameters(commandParameters);

        // WriteProperties merges the resource properties into the destination's existing
        // properties. Execution-time-only properties are then filtered out so they are never
        // stored on the template.
        var properties = PropertyValueMapping.WriteProperties(source.Properties, destination.Properties).ToArray();

        destination.ChangeProperties(properties
            .Where(p => !ActionTemplatePropertyHelpers.IsExecutionOnlyTimeProperty(p.Key)));

        // A template from a step package stores its inputs and version. A template that is not
        // from a step package has any step package info removed.
        if (source.IsFromStepPackage())
        {
            var inputs = new StepPackageInputs(source.Inputs.Value);
            // If the destination already has inputs and a version and reports being from a step
            // package, the mapper converts the new inputs against the existing ones. Otherwise the
            // raw inputs are stored as they are.
            destination.ChangeStepPackageInfo(
                source.StepPackageVersion,
                destination is
                    {
                        Inputs: not null,
                        StepPackageVersion: not null
                    }
                    && destination.IsFromStepPackage()
                        ? this.stepPackageInputsMapper.Map(destination.StepPackageId, destination.StepPackageVersion, inputs, destination.Inputs)
                        : inputs);
        }
        else if (destination.IsFromStepPackage())
        {
            destination.RemoveStepPackageInfo();
        }

        return destination;
    }
}

/// <summary>
/// The constructor copies the channels into a new List, so later changes to the caller's sequence
/// do not affect this object.
/// </summary>
public class DeploymentActionToUpdate
{
    public DeploymentActionToUpdate(DeploymentAction action, Project project, IEnumerable<Channel> channels, ProcessType processType, string processId)
    {
        Action = action;
        Project = project;
        Channels = new List<Channel>(channels);
        ProcessType = processType;
        ProcessId = processId;
    }

    public DeploymentAction Action { get; }
    public Project Project { get; }
    public ICollection<Channel> Channels { get; }
    public ProcessType ProcessType { get; }
    public string ProcessId { get; }
}
