/*
 * Replaces a project's saved values for its project template parameters, through one command for
 * database-stored projects and one for Git-stored projects. Each Handle method loads the project,
 * runs a storage-route check and builds the value document key. HandleInternal then converts the
 * incoming resources to model values, loads the parameter definitions from the Platform Hub
 * default branch, and either clears the existing value document or creates a new one.
 * PopulateParameterValues sorts each value into a sensitive, package, project or plain string
 * entry by the parameter's control type, and only afterwards is the document updated or added, so
 * a validation failure throws before any store write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates;

public class ModifyTemplatedProjectParameterValuesCommandHandler
    : IHandleCommand<ModifyTemplatedProjectParameterValuesInDatabaseCommand, ModifyTemplatedProjectParameterValuesInDatabaseResponse>,
        IHandleCommand<ModifyTemplatedProjectParameterValuesInGitCommand, ModifyTemplatedProjectParameterValuesInGitResponse>
{
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    /// <summary>
    /// The only writable store here; the project and parameter-set stores are read-only.
    /// </summary>
    private readonly IDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore;
    private readonly IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore;
    private readonly IGitRefResolver gitRefResolver;
    private readonly IPlatformHubConnectionConfigurationStore platformHubConfigurationDocumentStore;

    public ModifyTemplatedProjectParameterValuesCommandHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore,
        IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore,
        IGitRefResolver gitRefResolver,
        IPlatformHubConnectionConfigurationStore platformHubConfigurationDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
        this.projectTemplateParameterSetDocumentStore = projectTemplateParameterSetDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.platformHubConfigurationDocumentStore = platformHubConfigurationDocumentStore;
    }

    /// <summary>
    /// Database route: the value key depends only on the project id, so every database command for
    /// a project writes to the same document.
    /// </summary>
    public async Task<ModifyTemplatedProjectParameterValuesInDatabaseResponse> Handle(ModifyTemplatedProjectParameterValuesInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        if (project is null)
        {
            throw new EntityNotFoundException($"Project with id {command.ProjectId} not found");
        }

        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var templatedProjectValuesIdentifier = new TemplatedProjectValuesDatabaseId(TemplatedProjectValues.GetIdStringForOwner(command.ProjectId));
        
        var responseResource = await HandleInternal(project, templatedProjectValuesIdentifier, command.ParameterValues, cancellationToken);
        return new ModifyTemplatedProjectParameterValuesInDatabaseResponse(responseResource);
    }

    public async Task<ModifyTemplatedProjectParameterValuesInGitResponse> Handle(ModifyTemplatedProjectParameterValuesInGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        if (project is null)
        {
            throw new EntityNotFoundException($"Project with id {command.ProjectId} not found");
        }
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The command's ref is resolved against the project first, so the value document is read
        // and written at the resolved ref.
        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
        var templatedProjectValuesIdentifier = new TemplatedProjectValuesGitId(command.ProjectId, gitRef);

        var responseResource = await HandleInternal(project, templatedProjectValuesIdentifier, command.ParameterValues, cancellationToken);
        return new ModifyTemplatedProjectParameterValuesInGitResponse(responseResource);
    }

    /// <summary>
    /// Returns the resource built from the document as saved. Throws DomainException when the
    /// project has no template slug and EntityNotFoundException when the parameter set is missing,
    /// both before any write.
    /// </summary>
    private async Task<TemplatedProjectParameterValuesResource> HandleInternal(
        Project project,
        TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier,
        Dictionary<string, PropertyValueResource> parameterValues,
        CancellationToken cancellationToken)
    {
        if (project.ProjectTemplateDetails?.Slug == null)
        {
            throw new DomainException("Cannot set project template parameter values on a project that does not use a project template.");
        }

        // Convert PropertyValueResource to PropertyValue before we lose the IsSensitive flag
        var convertedParameterValues = parameterValues.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToModel());

        var parameterSet = await LoadProjectTemplateParameterSet(project.ProjectTemplateDetails.Slug, cancellationToken);

        if (parameterSet is null)
        {
            throw new EntityNotFoundException($"No project parameters set found for project template {project.ProjectTemplateDetails.Slug}");
        }

        // An existing document has its values cleared before repopulating, so any parameter
        // omitted from the command loses its stored value; for example, stored {A, B} plus command
        // {A} leaves only A.
        var current = await templatedProjectValuesDocumentStore.GetOrNullAsync(templatedProjectValuesIdentifier, cancellationToken);
        TemplatedProjectValues updatedUsage;
        if (current is not null)
        {
            updatedUsage = current.ClearParameterValues();
            PopulateParameterValues(updatedUsage, convertedParameterValues, parameterSet);
            // Existing documents go through Update and new ones through Add; the choice rests on
            // whether the lookup above returned a document.
            await templatedProjectValuesDocumentStore.Update(updatedUsage, cancellationToken);
        }
        else
        {
            // A new document is keyed by the same identifier used for the lookup and records the
            // project id and space.
            updatedUsage = new TemplatedProjectValues(templatedProjectValuesIdentifier, project.Id.ToProjectId(), project.SpaceId);
            PopulateParameterValues(updatedUsage, convertedParameterValues, parameterSet);
            await templatedProjectValuesDocumentStore.Add(updatedUsage, cancellationToken);
        }

        // The response reflects what was stored, after unknown names were dropped and values were
        // reclassified by control type.
        return updatedUsage.ToTemplatedProjectParameterValuesResource();
    }

    /// <summary>
    /// Each entry is handled in order: a sensitive value is stored as sensitive before its name is
    /// checked, so it is kept even for a name the parameter set lacks; any other name not in the
    /// set is skipped silently; the rest are split by control type. For example, {"Region": "eu"}
    /// with a Region parameter whose control type is neither Package nor Project becomes a
    /// StringParameterValue.
    /// </summary>
    static void PopulateParameterValues(TemplatedProjectValues usage, Dictionary<string, PropertyValue> parameterValues, ProjectTemplateParameterSet parameterSet)
    {
        // ToDictionary throws ArgumentException if two parameters share a name, so parameter names
        // within a set must be unique.
        var parameterLookup = parameterSet.Parameters.ToDictionary(p => p.Name, p => p);

        foreach (var parameter in parameterValues)
        {
            var name = parameter.Key;
            var propertyValue = parameter.Value;

            // Check if the property value itself indicates it's sensitive (from PropertyValueResource conversion)
            if (propertyValue.IsSensitive)
            {
                usage.AddSensitiveParameterValue(new SensitiveParameterValue(name, propertyValue));
                continue;
            }

            if (!parameterLookup.TryGetValue(name, out var parameterDefinition))
            {
                continue;
            }

            var controlType = parameterDefinition.GetControlType();

            // Package values must be JSON describing a package reference; its package id, feed id
            // or name, and version are copied into a PackageParameterValue.
            if (controlType == "Package")
            {
                try
                {
                    // Deserializing the JSON literal null yields a null reference, which leads to
                    // the DomainException below; malformed JSON raises JsonException, which is
                    // rewrapped as a DomainException carrying the parser message.
                    var packageReference = JsonConvert.DeserializeObject<CalvaDor.Extensibility.HostServices.Model.PackageReference>(
                        propertyValue.Value, JsonSerialization.GetBasicWebResponseSerializerSettings());
                    if (packageReference != null)
                    {
                        usage.AddPackageParameterValue(new PackageParameterValue(name, packageReference.PackageId, packageReference.FeedIdOrName, packageReference.Version));
                    }
                    else
                    {
                        // Thrown inside the try but not a JsonException, so it propagates
                        // unchanged rather than being rewrapped by the catch.
                        throw new DomainException($"Parameter '{name}' is defined as a Package parameter but the value is null after deserialization.");
                    }
                }
                catch (JsonException ex)
                {
                    throw new DomainException($"Parameter '{name}' is defined as a Package parameter but the value is not in the expected JSON format: {ex.Message}");
                }
            }
            else if (controlType == "Project")
            {
                // Project-type values are stored as the raw string, with no parsing or check here.
                usage.AddProjectParameterValue(new ProjectParameterValue(name, propertyValue.Value));
            }
            else if (!propertyValue.IsSensitive)
            {
                usage.AddParameterValue(new StringParameterValue(name, propertyValue.Value));
            }
        }
    }

    /// <summary>
    /// Parameter definitions come from the Platform Hub's default branch, never from the project's
    /// own ref. Throws InvalidOperationException for a missing or empty default branch and
    /// EntityNotFoundException if the branch does not resolve; a missing set is returned as null.
    /// </summary>
    private async Task<ProjectTemplateParameterSet?> LoadProjectTemplateParameterSet(ProjectTemplateSlug projectTemplateSlug, CancellationToken cancellationToken)
    {
        var persistenceSettings = await platformHubConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        
        if (string.IsNullOrEmpty(persistenceSettings.DefaultBranch?.Value))
        {
            throw new InvalidOperationException("No default branch configured for the Platform Hub connection");
        }

        var gitUnknownRef = persistenceSettings.DefaultBranch.Value.ToGitUnknownRef();
        // Fixed connection id that scopes the default-branch resolution.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, gitUnknownRef, cancellationToken);

        if (gitRef == null)
        {
            throw new EntityNotFoundException("Could not resolve Git reference for the Platform Hub");
        }

        var parameterSetIdentifier = new ProjectTemplateParameterSetIdentifier(projectTemplateSlug, gitRef);
        return await projectTemplateParameterSetDocumentStore.GetAsync(parameterSetIdentifier, cancellationToken);
    }
}
