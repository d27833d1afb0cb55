/*
 * Maps a Runbook to the RunbookResource sent to API clients, and converts runbook retention
 * policies in both directions between the model and contract types. ToRunbookResource copies
 * fields, translates tags through the supplied canonical tag name mapper, and builds links only
 * for runbooks stored with a database id. It relies on ToRunbookRetentionPolicyResource for the
 * retention field, while ToRunbookRetentionPolicyModel performs the reverse conversion for
 * incoming resources.
 */
using System;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;
using RunbookRetentionPolicy = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionPolicy;
using RunbookRetentionUnit = Octopus.Core.Model.Projects.RunbookRetentionUnit;

namespace Octopus.Core.Mapping.Mappings.RunbookMappings;

public static class RunbookExtensionMethods
{
    /// <summary>
    /// Throws ArgumentNullException when source is null. The canonical tag name mapper is called
    /// once per tag id.
    /// </summary>
    public static RunbookResource ToRunbookResource(this Runbook source, ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        var metadata = source.GetMetadata();

        var runbookResource = new RunbookResource
        {
            Id = source.Id.ToLegacyStringId(),
            Name = source.Name,
            Slug = source.Slug,
            Description = source.Description,
            RunbookProcessId = source.RunbookProcessId,
            PublishedRunbookSnapshotId = source.PublishedRunbookSnapshotId,
            ProjectId = source.ProjectId,
            SpaceId = source.SpaceId,
            MultiTenancyMode = source.MultiTenancyMode,
            ConnectivityPolicy = source.ConnectivityPolicy,
            EnvironmentScope = source.EnvironmentScope.ToString().ToEnum<RunbookEnvironmentScope>(),
            DefaultGuidedFailureMode = source.DefaultGuidedFailureMode,
            RunRetentionPolicy = source.RunRetentionPolicy.ToRunbookRetentionPolicyResource(),
            ForcePackageDownload = source.ForcePackageDownload,
            FailTargetDiscovery = source.FailTargetDiscovery,
            RunbookTags = source.GetTagIds()
                .Select(tagId => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tagId) ?? tagId)
                .Select(p => p.ToTagCanonicalIdOrName())
                .ToList(),
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };
        // Environments are copied into the resource's existing collection with ReplaceAll rather
        // than being assigned in the initializer.
        runbookResource.Environments.ReplaceAll(source.Environments);

        // Runbook links use the plain project id path, with no git commit or ref, unlike release
        // links.
        var projectPath = source.ProjectId.ToProjectPath();
        // Links are built only for ids of type RunbookDatabaseId. For any other id kind, Links
        // keeps whatever value the resource has by default.
        if (source.Id is RunbookDatabaseId)
        {
            var spaceRoutes = Route.Api.ForSpace(source.SpaceId);
            var projectRoutes = spaceRoutes.ForProject(projectPath);

            runbookResource.Links = LinkCollection
                .Self(UrlTemplate.Resolve(projectRoutes.Runbooks.Get, new { id = source.Id }))
                .Add("Project", projectRoutes.Get)
                .Add("Template", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.Template, new { id = source.Id }))
                .Add("RunbookSnapshotTemplate", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookSnapshotTemplate, new { id = source.Id }))
                .Add("RunbookRunTemplate", UrlTemplate.Resolve(projectRoutes.Runbooks.GetRunbookRunTemplate, new { id = source.Id }))
                .Add("RunbookRunPreview", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookRunPreview, new { id = source.Id }))
                .Add("RunbookRunTenantPreview", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookRunTenantPreview, new { id = source.Id }))
                .Add("RunbookRunTenantPreviews", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookRunTenantPreviews, new { id = source.Id }))
                .Add("CreateRunbookRun", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.CreateRunbookRun, new { id = source.Id }))
                .Add("RunbookProcesses", UrlTemplate.Resolve(projectRoutes.RunbookProcesses.Get, new { id = source.RunbookProcessId }))

                .Add("Progression", UrlTemplate.Resolve(spaceRoutes.Progression.GetForRunbook, new { id = source.Id }) + "{?aggregate}")
                .Add("TaskRunDashboardItemsTemplate", UrlTemplate.ResolvePartial(spaceRoutes.Progression.GetTaskRunsForRunbookTemplate, new { id = source.Id }))

                .Add("RunbookSnapshots", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookSnapshots, new { id = source.Id }))
                .Add("RunbookEnvironments", UrlTemplate.ResolvePartial(projectRoutes.Runbooks.GetRunbookEnvironments, new { id = source.Id }));
        }

        return runbookResource;
    }

    /// <summary>
    /// Count-based policies keep their quantity and map Days or Items to the contract unit of the
    /// same name; any other unit throws. Forever maps to Forever. Every other value, including
    /// DefaultRunbookRetentionPolicy and a null model, falls to the discard arm and becomes
    /// Default.
    /// </summary>
    public static RunbookRetentionPolicy ToRunbookRetentionPolicyResource(this Model.Projects.RunbookRetentionPolicy model)
    {
        return model switch
        {
            Model.Projects.CountBasedRunbookRetentionPolicy countBased => countBased.Unit switch
            {
                RunbookRetentionUnit.Days => RunbookRetentionPolicy.Count(countBased.QuantityToKeep, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionUnit.Days),
                RunbookRetentionUnit.Items => RunbookRetentionPolicy.Count(countBased.QuantityToKeep, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionUnit.Items),
                _ => throw new ArgumentOutOfRangeException($"Retention policy unit is {countBased.Unit} not supported")
            },
            ForeverRunbookRetentionPolicy => RunbookRetentionPolicy.Forever(),
            _ => RunbookRetentionPolicy.Default()
        };
    }

    /// <summary>
    /// Strategy is checked as Forever, then Count, then Default, and any other strategy throws. A
    /// Count resource must carry Items or Days: Count with quantity 5 and unit Days becomes a
    /// count-based policy of 5 days, while an unknown unit throws.
    /// </summary>
    public static Model.Projects.RunbookRetentionPolicy ToRunbookRetentionPolicyModel(this RunbookRetentionPolicy resource)
    {
        if (resource.Strategy == RetentionPeriodStrategy.Forever)
        {
            return new ForeverRunbookRetentionPolicy();
        }

        if (resource.Strategy == RetentionPeriodStrategy.Count)
        {
            if (resource.Unit == CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionUnit.Items)
                return new CountBasedRunbookRetentionPolicy(resource.QuantityToKeep, RunbookRetentionUnit.Items);
            if (resource.Unit == CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRetentionUnit.Days)
                return new CountBasedRunbookRetentionPolicy(resource.QuantityToKeep, RunbookRetentionUnit.Days);
            throw new ArgumentOutOfRangeException($"Retention policy unit is {resource.Unit} not supported");
        }

        if (resource.Strategy == RetentionPeriodStrategy.Default)
        {
            return new DefaultRunbookRetentionPolicy();
        }

        throw new ArgumentOutOfRangeException($"Retention policy strategy {resource.Strategy} not supported");
    }
}
