/*
 * A published version of a process template, tied to a git ref and commit and carrying a snapshot
 * of its steps and parameters. Create builds the snapshot and goes through the constructor that
 * checks the version is semantic. Before SnapshotParameters, FilterParametersToSpace must run for
 * the target space: it drops values scoped only to other spaces, removes other-space scope
 * entries, then strips the space prefix. SnapshotParameters refuses any scope value that still
 * contains '/', and turns each parameter value into variable declarations limited to the given
 * action ids. Filtering rewrites parameter values in place, even though the properties are
 * init-only.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using NuGet.Versioning;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Serialization.Ocl.Transformation.Transforms;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Model.ProcessTemplates;

/// <summary>
/// The pair of Version and snapshot Slug must be unique, so the same template cannot publish one
/// version twice.
/// </summary>
[UniqueConstraint("ProcessTemplateVersionVersionUniquePerProcessTemplateSlug", "A process template with this version already exists. Please choose a new version.", nameof(Version), nameof(ProcessTemplateSnapshot.Slug))]
public class ProcessTemplateVersion : Aggregate, IId<ProcessTemplateVersionId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// The version is trimmed here, so " 1.2.3 " is stored and checked as "1.2.3"; this constructor
    /// alone does no validation.
    /// </summary>
    ProcessTemplateVersion(ProcessTemplateVersionId id, GitNamedRef gitRef, GitCommit gitCommit, string version, DateTimeOffset publishedDate, bool isPreRelease)
    {
        Id = id;
        GitRef = gitRef;
        GitCommit = gitCommit;
        Version = version.Trim();
        PublishedDate = publishedDate;
        IsPreRelease = isPreRelease;
    }

    ProcessTemplateVersion(ProcessTemplateVersionId id, GitNamedRef gitRef, GitCommit gitCommit, string version, DateTimeOffset publishedDate, bool isPreRelease, ProcessTemplateSnapshot processTemplate)
        : this(id, gitRef, gitCommit, version, publishedDate, isPreRelease)
    {
        ProcessTemplate = processTemplate;
        // This runs after the snapshot is assigned, so an unparseable version such as "latest"
        // throws before the object reaches any caller.
        ValidateVersion();
    }

    public static ProcessTemplateVersion Create(
        ProcessTemplateVersionId id,
        string processTemplateName,
        string processTemplateSlug,
        string? processTemplateDescription,
        GitNamedRef gitRef, GitCommit gitCommit,
        string version, IReadOnlyList<DeploymentStep> steps, IReadOnlyList<ProcessTemplateParameter> parameters, Icon? icon, DateTimeOffset publishedDate, bool isPreRelease)
    {
        var ptSnapshot = new ProcessTemplateSnapshot(processTemplateName, processTemplateSlug, processTemplateDescription, steps, parameters, icon);
        return new ProcessTemplateVersion(id, gitRef, gitCommit, version, publishedDate, isPreRelease, ptSnapshot);
    }

    public ProcessTemplateVersionId Id { get; init; }

    public GitNamedRef GitRef { get; init; } = null!;

    public GitCommit GitCommit { get; init; }

    public string Version { get; init; }

    public DateTimeOffset PublishedDate { get; init; }
    public bool IsPreRelease { get; init; }

    public ProcessTemplateSnapshot ProcessTemplate { get; init; } = null!;

    void ValidateVersion()
    {
        var validVersion = SemanticVersion.TryParse(Version, out _);
        if (!validVersion)
        {
            throw new DomainException($"Invalid version '{Version}'. Please use semantic versioning.");
        }
    }

    public ProcessTemplateVariables SnapshotParameters(SpaceId spaceId, ProjectId projectId, string[] actionIds, IControlTypeRegistry controlTypeRegistry, IVariableTypeRegistry variableTypeRegistry)
    {
        // Without action ids the Step scope would be empty and the variables would not be limited
        // to the template's actions.
        if (actionIds.None())
        {
            throw new ArgumentException("At least one action ID is required to ensure the created variable values are scoped to only the actions that should be able to access them.");
        }

        // Ensure no parameter values are leaking other spaces. They should've been trimmed already but we will ensure here
        // in case we forget to trim them somewhere and leak internal implementation details
        if (ProcessTemplate.Parameters.Any(p => p.Values.Any(v => v.Scope.Values.Any(sv => sv.Any(str => str.Contains('/'))))))
        {
            throw new DomainException("Parameters must be filtered to the space before snapshotting.");
        }
        var ptVariables = new ProcessTemplateVariables(spaceId, projectId.Value, ProcessTemplate.Slug, Version);

        // One generator covers the whole snapshot, because an account parameter yields two
        // declarations from the same parameter name and each needs its own slug.
        var slugGenerator = new UniqueSlugGenerator();
        foreach (var parameter in ProcessTemplate.Parameters)
        {
            var variableType = parameter.GetVariableType(controlTypeRegistry);
            var isAccountType = parameter.IsAccount(controlTypeRegistry, variableTypeRegistry);
            foreach (var value in parameter.Values)
            {
                // Any Step scope the value already had is replaced by the given action ids; other
                // scope fields are kept.
                var scope = new ScopeSpecificationBuilder(value.Scope).Set(ScopeField.Step, actionIds).Build();
                // For slug "web" and account parameter "Acct", the value goes under
                // "ProcessTemplates[web].Acct" and a string variable "Acct" refers to that name.
                var variableName = isAccountType ? $"ProcessTemplates[{ProcessTemplate.Slug}].{parameter.Name}" : parameter.Name;

                if (isAccountType)
                {
                    // Account type parameters require the variable to be a string that references the account id.
                    var variable = new VariableDeclaration(
                        slug: slugGenerator.GetUniqueSlug(parameter.Name),
                        name: parameter.Name,
                        value: variableName,
                        type: VariableType.String,
                        scope: scope,
                        null,
                        parameter.HelpText);
                    ptVariables.AddVariable(variable);
                }
                

                // Every value gets this declaration; for non-account parameters it uses the plain
                // parameter name and the type from the control type registry.
                var ptVariable = new VariableDeclaration(
                    slug: slugGenerator.GetUniqueSlug(parameter.Name),
                    name: variableName,
                    value: value.Value.Value,
                    type: variableType,
                    scope: scope,
                    null,
                    parameter.HelpText);
                ptVariables.AddVariable(ptVariable);
            }
        }

        return ptVariables;
    }

    /// <summary>
    /// Order matters. Values are first kept or dropped while their scopes still carry prefixes.
    /// Then only this space's entries stay, and finally the prefixes are stripped. For space "S1",
    /// ["S1/Env-1", "S2/Env-2"] becomes ["Env-1"], and a value scoped only to "S2/..." is removed.
    /// </summary>
    public void FilterParametersToSpace(string spaceId)
    {
        RemoveParameterValuesOnlyContainingScopesFromOtherSpaces(spaceId);
        RemoveScopeValuesFromOtherSpaces(spaceId);
        RemoveSpacePrefixFromScopes();
    }

    void RemoveParameterValuesOnlyContainingScopesFromOtherSpaces(string spaceId)
    {
        foreach (var parameter in ProcessTemplate.Parameters)
        {
            // If all values for the parameter are scoped to other spaces, remove the value entirely and leave
            // it as an unset parameter
            parameter.Values = parameter.Values
                .Where(v => v.Scope.Values.None() || v.Scope.Values.Any(sv => sv.Any(str => str.StartsWith($"{spaceId}/"))))
                .ToList();
        }
    }

    void RemoveScopeValuesFromOtherSpaces(string spaceId)
    {
        foreach (var parameter in ProcessTemplate.Parameters)
        {
            foreach (var value in parameter.Values)
            {
                // A field whose entries all belong to other spaces stays in the scope with an
                // empty ScopeValue instead of being removed.
                var scopes = value.Scope.Select(kvp =>
                {
                    var scopeValue = new ScopeValue(kvp.Value
                        .Where(v => v.StartsWith($"{spaceId}/")));
                    return new KeyValuePair<ScopeField, ScopeValue>(kvp.Key, scopeValue);
                }).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                value.Scope = new ScopeSpecification(scopes);
            }
        }
    }

    /// <summary>
    /// Strips the space identifier from scope values when creating variables for process templates.
    /// This ensures process template variable scoping is consistent and space-agnostic, storing values
    /// as they appear within the process template definition for uniformity.
    /// </summary>
    void RemoveSpacePrefixFromScopes()
    {
        foreach (var parameter in ProcessTemplate.Parameters)
        {
            foreach (var value in parameter.Values)
            {
                var scopes = value.Scope.Select(kvp =>
                {
                    var scopeValue = new ScopeValue(kvp.Value
                        .Select(v => v.Substring(v.IndexOf('/') + 1)));
                    return new KeyValuePair<ScopeField, ScopeValue>(kvp.Key, scopeValue);
                }).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                value.Scope = new ScopeSpecification(scopes);
            }
        }
    }
}
