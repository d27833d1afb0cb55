/*
 * Applies a new set of parameter values to a project created from a project template. Each Handle
 * checks the feature toggle and the licence, loads the project and runs a storage-mode guard. It
 * then builds an identifier: a database id from the project id, or a Git id from the project and
 * the resolved ref. Both paths share HandleInternal, which loads the template's parameter
 * definitions and merges incoming values with stored secrets through ConvertParameterValues.
 * HandleInternal then resets or creates the value document, refills it through
 * PopulateParameterValues and saves it.
 */
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using Octopus.Core.Serialization;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects;

/// <summary>
/// Handles modifying templated project parameter values in both database
/// and Git persistence.
/// </summary>
public class ModifyTemplatedProjectParameterValuesCommandHandler :
    IHandleCommand<ModifyTemplatedProjectParameterValuesInDatabaseCommand, ModifyTemplatedProjectParameterValuesInDatabaseResponse>,
    IHandleCommand<ModifyTemplatedProjectParameterValuesInGitCommand, ModifyTemplatedProjectParameterValuesInGitResponse>
{
    /// <summary>
    /// Projects are only read here; every write goes to the templated-values store.
    /// </summary>
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore;
    readonly IGitRefResolver gitRefResolver;
    /// <summary>
    /// Supplies the template's parameter definitions, which decide how each non-sensitive value is
    /// stored.
    /// </summary>
    readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
    /// <summary>
    /// The toggle and the licence checker gate both handlers before any store is touched.
    /// </summary>
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public ModifyTemplatedProjectParameterValuesCommandHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore,
        IGitRefResolver gitRefResolver,
        IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<ModifyTemplatedProjectParameterValuesInDatabaseResponse> Handle(ModifyTemplatedProjectParameterValuesInDatabaseCommand command, CancellationToken cancellationToken)
    {
        // A disabled toggle surfaces as not-found, the same exception type used for a missing
        // project.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        // Runs after the toggle check, so a disabled feature reports not-found before any licence
        // failure can occur.
        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        if (project == null)
        {
            throw new EntityNotFoundException($"Project with id {command.ProjectId} not found");
        }
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        // The database identifier comes from the owning project id alone, so this mode has one
        // value document per project.
        var identifier = new TemplatedProjectValuesDatabaseId(TemplatedProjectValues.GetIdStringForOwner(command.ProjectId));

        var result = await HandleInternal(project, identifier, command.ParameterValues, cancellationToken);
        return new ModifyTemplatedProjectParameterValuesInDatabaseResponse(result);
    }

    public async Task<ModifyTemplatedProjectParameterValuesInGitResponse> Handle(ModifyTemplatedProjectParameterValuesInGitCommand command, CancellationToken cancellationToken)
    {
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        if (project == null)
        {
            throw new EntityNotFoundException($"Project with id {command.ProjectId} not found");
        }
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The raw command ref is resolved against the project first, and only the resolved value
        // goes into the Git identifier.
        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
        var identifier = new TemplatedProjectValuesGitId(command.ProjectId, gitRef);

        var result = await HandleInternal(project, identifier, command.ParameterValues, cancellationToken);
        return new ModifyTemplatedProjectParameterValuesInGitResponse(result);
    }

    async Task<TemplatedProjectParameterValuesResource> HandleInternal(
        Project project,
        TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier,
        Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> parameterValues,
        CancellationToken cancellationToken)
    {
        // A project without a template slug is rejected before any value store is read or written.
        if (project.ProjectTemplateDetails?.Slug == null)
        {
            throw new DomainException("Cannot set project template parameter values on a project that does not use a project template.");
        }

        // Definitions come from the slug and upgrade constraint stored on the project, in the
        // project's space.
        var projectTemplateParameters = await projectTemplateSnapshotLoader.LoadParameters(
            project.ProjectTemplateDetails.Slug,
            project.ProjectTemplateDetails.UpgradeConstraint,
            project.SpaceId,
            cancellationToken);

        // Null when nothing has been saved for this identifier yet; conversion then has no stored
        // secrets to draw on.
        var existingValues = await templatedProjectValuesDocumentStore.GetOrNullAsync(templatedProjectValuesIdentifier, cancellationToken);
        // Must run before ClearParameterValues below, while the stored sensitive values are still
        // on the document.
        var writeableProperties = ConvertParameterValues(parameterValues, existingValues);

        TemplatedProjectValues updatedValues;
        if (existingValues != null)
        {
            // The existing document is reset with ClearParameterValues, refilled from this request
            // alone, and saved with Update rather than Add.
            updatedValues = existingValues.ClearParameterValues();
            PopulateParameterValues(updatedValues, writeableProperties, projectTemplateParameters);
            await templatedProjectValuesDocumentStore.Update(updatedValues, cancellationToken);
        }
        else
        {
            // First save for this identifier: a fresh document tied to it, the project id
            // converted to ProjectId, and the project's space, inserted with Add.
            updatedValues = new TemplatedProjectValues(templatedProjectValuesIdentifier, project.Id.ToProjectId(), project.SpaceId);
            PopulateParameterValues(updatedValues, writeableProperties, projectTemplateParameters);
            await templatedProjectValuesDocumentStore.Add(updatedValues, cancellationToken);
        }

        // The response reflects the document as just saved, not the raw request.
        return updatedValues.ToTemplatedProjectParameterValuesResource();
    }

    /// <summary>
    /// Static and free of handler state, so it can be called without a handler. It builds a
    /// name-to-value lookup from every sensitive value of the existing document, or passes null
    /// when no document exists. It hands that lookup with the request to
    /// PropertyValueMapping.WriteProperties and returns the result as a dictionary keyed by
    /// parameter name. ToDictionary throws if two stored sensitive values share a name.
    /// </summary>
    public static Dictionary<string, PropertyValue> ConvertParameterValues(
        Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> newParameterValues,
        TemplatedProjectValues? existingValues)
    {
        // The supplied parameter values can contain secrets. However, the UI will always contain a sentinel
        // value for existing secrets. When we process the map that was sent from the UI, we need to replace
        // the sentinel value with the corresponding value from the database, otherwise the secret in the
        // database would be overwritten with the sentinel value.
        PropertiesDictionary? existingPropertiesDictionary =
            existingValues == null
                ? null
                : new PropertiesDictionary(existingValues.SensitiveParameterValues.ToDictionary(v => v.Name, v => v.Value));

        var writeableProperties = PropertyValueMapping.WriteProperties(newParameterValues, existingPropertiesDictionary);
        return writeableProperties.ToDictionary();
    }

    /// <summary>
    /// Sorts each incoming value into one of four kinds on the document. For example, with only
    /// 'Feed' defined as a Package parameter, a sensitive 'Token', a JSON 'Feed' and a plain
    /// 'Extra' give one sensitive value and one package value, and 'Extra' is dropped.
    /// </summary>
    static void PopulateParameterValues(TemplatedProjectValues usage,
        Dictionary<string, PropertyValue> parameterValues,
        IReadOnlyList<ProjectTemplateParameter> parameters)
    {
        // ToDictionary throws if two template parameters share a name.
        var parameterLookup = parameters.ToDictionary(p => p.Name, p => p);

        foreach (var parameter in parameterValues)
        {
            var parameterName = parameter.Key;
            var propertyValue = parameter.Value;

            // Sensitive values skip the template lookup, so they are kept even for names the
            // template does not define.
            if (propertyValue.IsSensitive)
            {
                usage.AddSensitiveParameterValue(new SensitiveParameterValue(parameterName, propertyValue));
                continue;
            }

            // Non-sensitive values whose names the template lacks are skipped silently, without an
            // error.
            if (!parameterLookup.TryGetValue(parameterName, out var templateParameter))
                continue;

            // The control type is matched against enum member names as strings, so it must equal
            // the name exactly.
            var controlType = templateParameter.GetControlType();
            if (controlType == nameof(ParameterUIControlType.Package))
            {
                try
                {
                    // The value must be JSON for a PackageReference, parsed with the basic web
                    // response serializer settings; a JSON literal null gives a null result.
                    var packageReference = JsonConvert.DeserializeObject<PackageReference>(propertyValue.Value, JsonSerialization.GetBasicWebResponseSerializerSettings());
                    if (packageReference != null)
                    {
                        usage.AddPackageParameterValue(new PackageParameterValue(parameterName, packageReference.PackageId, packageReference.FeedIdOrName, packageReference.Version));
                    }
                    else
                    {
                        // Thrown inside the try but not caught, since the catch takes only
                        // JsonException.
                        throw new DomainException($"Parameter '{parameterName}' is defined as a Package parameter but the value is null after deserialization.");
                    }
                }
                catch (JsonException ex)
                {
                    // Malformed JSON becomes a DomainException naming the parameter, so the
                    // serializer's own exception does not reach the caller.
                    throw new DomainException($"Parameter '{parameterName}' is defined as a Package parameter but the value is not in the expected JSON format: {ex.Message}");
                }
            }
            else if (controlType == nameof(ParameterUIControlType.Project))
            {
                // Project parameters keep the raw string exactly as sent.
                usage.AddProjectParameterValue(new ProjectParameterValue(parameterName, propertyValue.Value));
            }
            else if (!propertyValue.IsSensitive)
            {
                // Every remaining control type is stored as a plain string value.
                usage.AddParameterValue(new StringParameterValue(parameterName, propertyValue.Value));
            }
        }
    }
}
