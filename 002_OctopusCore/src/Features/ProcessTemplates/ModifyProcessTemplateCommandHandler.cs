/*
 * Applies an edit command to a process template stored in git, then saves it. The handler checks
 * the license and resolves the command's git ref against a fixed platform hub connection. It then
 * loads the template, replaces its name, description, icon, steps and parameters from the command,
 * and validates the result. If validation passes, it sets the commit message, updates the store
 * and returns the mapped resource. For sensitive parameters, a new secret may be written to a
 * separate store, and the parameter keeps only an identifier pointing to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProcessTemplates.Updaters;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Git;
using static CalvaDor.MessageContracts.SensitiveValue;
using CalvaDor.MessageContracts;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace Octopus.Core.Features.ProcessTemplates;
using ProcessTemplateResource = Octopus.Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateResource;
using ProcessTemplateParameterResource = Octopus.Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource;

public class ModifyProcessTemplateCommandHandler :
    IHandleCommand<ModifyProcessTemplateCommand, ProcessTemplateResource>
{
    readonly IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
    readonly IDocumentStore<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId> sensitiveParameterValueDocumentStore;
    readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
    readonly ProcessTemplateProcessStepConverter processTemplateProcessStepConverter;
    readonly IControlTypeRegistry controlTypeRegistry;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
    readonly IGitRefResolver gitRefResolver;
    readonly ProcessTemplateSensitiveParametersFeatureToggle sensitiveParametersFeatureToggle;
    readonly IDocumentValidator<ProcessTemplate> processTemplateValidator;

    public ModifyProcessTemplateCommandHandler(
        IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
        Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
        ProcessTemplateProcessStepConverter processTemplateProcessStepConverter,
        IControlTypeRegistry controlTypeRegistry,
        IGitTransactionMetadata gitTransactionMetadata,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
        IGitRefResolver gitRefResolver,
        IDocumentStore<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId> sensitiveParameterValueDocumentStore,
        ProcessTemplateSensitiveParametersFeatureToggle sensitiveParametersFeatureToggle,
        IDocumentValidator<ProcessTemplate> processTemplateValidator)
    {
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.processTemplateResourceCreator = processTemplateResourceCreator;
        this.processTemplateProcessStepConverter = processTemplateProcessStepConverter;
        this.controlTypeRegistry = controlTypeRegistry;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        this.gitRefResolver = gitRefResolver;
        this.sensitiveParameterValueDocumentStore = sensitiveParameterValueDocumentStore;
        this.sensitiveParametersFeatureToggle = sensitiveParametersFeatureToggle;
        this.processTemplateValidator = processTemplateValidator;
    }

    public async Task<ProcessTemplateResource> Handle(ModifyProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        // The license check comes first, so an unlicensed server fails before any git or store
        // access.
        processTemplatesLicenseChecker.CheckProcessTemplates();
        // Every ref is resolved against this one connection id, whatever the command contains.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

        // The template is addressed by both the resolved ref and the slug. The same slug can
        // therefore differ between branches.
        var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, command.Slug), cancellationToken);

        // This mutates the loaded instance in place. Nothing is saved until Update succeeds
        // further down.
        await ChangeProcessTemplateProperties(processTemplate, command, cancellationToken);

        var validationFailures = await GetValidationFailures(processTemplate, cancellationToken);

        // All validator errors are gathered into one DomainValidationException, so the caller sees
        // every failure at once.
        if (validationFailures.Any())
        {
            throw new DomainValidationException(new ValidationResult(validationFailures));
        }

        // A null change description leaves the commit message as the transaction metadata already
        // has it.
        if (command.ChangeDescription != null)
        {
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
        }

        await processTemplateDocumentStore.Update(processTemplate, cancellationToken);

        return processTemplateResourceCreator.Create(processTemplate);
    }

    async Task<ValidationFailure[]> GetValidationFailures(ProcessTemplate processTemplate, CancellationToken cancellationToken)
    {
        var result = await processTemplateValidator.ValidateAsync(processTemplate, cancellationToken);
        return result.Errors.ToArray();
    }

    /// <summary>
    /// Steps and parameters are replaced wholesale rather than merged. The command must therefore
    /// carry the full desired lists.
    /// </summary>
    async Task ChangeProcessTemplateProperties(ProcessTemplate processTemplate, ModifyProcessTemplateCommand command, CancellationToken cancellationToken)
    {
        processTemplate.ChangeName(command.Name);
        processTemplate.ChangeDescription(command.Description);

        // A null icon in the command removes any existing icon rather than leaving it unchanged.
        if (command.Icon == null)
        {
            processTemplate.RemoveIcon();
        }
        else
        {
            processTemplate.ChangeIcon(command.Icon.Id, command.Icon.Color);
        }

        // Steps are converted against the template before ClearSteps runs, so the converter can
        // still see the current steps.
        var steps = await
            processTemplateProcessStepConverter.ConvertSteps(processTemplate, command.Steps, cancellationToken);
        processTemplate.ClearSteps();
        processTemplate.AddSteps(steps);

        // Parameters are converted before ClearParameters. This order matters because the NoChange
        // case in ProcessSensitiveParameter looks up the stored parameter of the same name to
        // reuse its identifier.
        var parameters = await ConvertParameters(processTemplate, command.Parameters, cancellationToken);
        processTemplate.ClearParameters();
        processTemplate.AddParameters(parameters);
    }

    async Task<List<ProcessTemplateParameter>> ConvertParameters(ProcessTemplate processTemplate, IList<ProcessTemplateParameterResource> resources, CancellationToken cancellationToken)
    {
        var parameters = new List<ProcessTemplateParameter>();
        foreach (var resource in resources)
        {
            var parameter = resource.ToModel(controlTypeRegistry);

            // Only sensitive parameters get extra handling. Others keep the values produced by
            // ToModel.
            if (parameter.IsSensitive())
            {
                await ProcessSensitiveParameter(processTemplate, resource, parameter, cancellationToken);
            }

            parameters.Add(parameter);
        }

        return parameters;
    }

    /// <summary>
    /// Rebuilds a sensitive parameter's single default value. With the toggle on, the secret is
    /// stored only in the separate document store, and the value carries an OclIdentifier that
    /// points to it. An empty Values list leaves the parameter with no default.
    /// </summary>
    async Task ProcessSensitiveParameter(
        ProcessTemplate processTemplate,
        ProcessTemplateParameterResource resource,
        ProcessTemplateParameter parameter,
        CancellationToken cancellationToken)
    {
        // Validation runs before Values.Clear, so a rejected resource leaves the converted
        // parameter untouched.
        ValidateSensitiveParameter(resource);

        // Defaults set by ToModel are discarded, and only the one rebuilt here is kept.
        parameter.Values.Clear();
        if (resource.Values.Count > 0)
        {
            var inputParameterValue = resource.Values.First();
            var valueToAdd = new TemplateParameterValue(
                inputParameterValue.Value.ToModel(),
                resource.GetVariableType(controlTypeRegistry),
                inputParameterValue.Scope
            );

            // With the toggle off, the value is added without an OclIdentifier and no secret
            // document is written.
            if (await sensitiveParametersFeatureToggle.IsEnabled(cancellationToken))
            {
                var action = inputParameterValue.Value.SensitiveValue.Action;

                switch (action)
                {
                    // NoChange with an existing value keeps the identifier of the current default
                    // from the stored template. If no stored parameter has this name, the
                    // identifier becomes null.
                    case InboundAction.NoChange when inputParameterValue.Value.SensitiveValue.HasValue:
                    {
                        var existingParameter = processTemplate.Parameters.FirstOrDefault(p => p.Name == parameter.Name);
                        valueToAdd.OclIdentifier = existingParameter?.Values.First().OclIdentifier;
                        break;
                    }
                    // UpdateValue with a new value stores the secret under a fresh Guid and links
                    // the default to it through OclIdentifier.
                    case InboundAction.UpdateValue when inputParameterValue.Value.SensitiveValue.NewValue != null:
                    {
                        var newOclId = Guid.NewGuid();

                        var newValue = ProcessTemplateSensitiveParameterValue.Create(
                            new ProcessTemplateSensitiveParameterValueId(newOclId),
                            processTemplate.Slug,
                            inputParameterValue.Value.SensitiveValue.NewValue.ToSensitiveString()
                        );

                        // The secret document is added before the template update is saved.
                        await sensitiveParameterValueDocumentStore.Add(newValue, cancellationToken);

                        valueToAdd.OclIdentifier = newOclId;
                        break;
                    }
                    default:
                        // This branch throws for every other combination, including NoChange
                        // without a value and UpdateValue with a null NewValue.
                        throw new ArgumentOutOfRangeException();
                }
            }

            parameter.Values.Add(valueToAdd);
        }
    }

    /// <summary>
    /// Enforces three rules on a sensitive parameter: at most one default, the default must be
    /// sensitive, and a sensitive default must have a value.
    /// </summary>
    static void ValidateSensitiveParameter(ProcessTemplateParameterResource resource)
    {
        if (resource.Values.Count > 1)
        {
            // The message names the excess count; for example, 3 values gives an excess of 2.
            throw new DomainException($"Parameter '{resource.Name}' contains more than one default value. Sensitive parameters only support one default value. Please remove the excess {"value".Plural(resource.Values.Count - 1)}.");
        }

        // An empty Values list passes this check, because FirstOrDefault yields null and the
        // pattern does not match.
        if (resource.Values?.FirstOrDefault()?.Value is { IsSensitive: false })
        {
            throw new DomainException($"The sensitive parameter '{resource.Name}' has a non-sensitive default value. Please remove the existing value or provide a sensitive default value.");
        }

        if (resource.Values.Count == 1)
        {
            var defaultValue = resource.Values.First();

            // A sensitive default with HasValue false is rejected here, before the switch in
            // ProcessSensitiveParameter is reached.
            if (defaultValue.Value.IsSensitive && !defaultValue.Value.SensitiveValue.HasValue)
            {
                throw new DomainException($"Parameter '{resource.Name}' has an invalid default value. Sensitive parameters do not support default sensitive values where HasValue = false. To remove the default value, please remove it from the {nameof(resource.Values)} array.");
            }
        }
    }
}
