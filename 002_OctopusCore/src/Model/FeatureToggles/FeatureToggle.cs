/*
 * Models a project's feature toggle within a space, along with its per-environment rollout
 * entries. AddEnvironment keeps those entries to one per deployment environment and at most 1000.
 * Create derives the slug from the name, builds the toggle through the validating constructor and
 * raises a created event. ToggleOnForEnvironment builds a new entry from percentage, tenant, tag
 * and segment inputs and passes it to AddEnvironment. Enable, Disable and
 * WithMinimumVersionForEnvironment later find that entry by environment id and change it in place.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Octopus.Core.Model.Toggles;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.FeatureToggles.Events;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Model.FeatureToggles;

[Table("FeatureToggle")]
public class FeatureToggle : Aggregate, IDocument<FeatureToggleId>, IMayHaveSpace
{
    HashSet<FeatureToggleEnvironment> environments;

    /// <summary>
    /// Assigns values directly, without the name and slug checks of the public constructor, and
    /// starts with no environments.
    /// </summary>
    FeatureToggle(IEntityType entityType, FeatureToggleId id, SpaceId spaceId, ProjectId projectId, string name, string slug, string description, DateTimeOffset created) : base()
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        Slug = slug;
        Description = description;
        Created = created;
        environments = new HashSet<FeatureToggleEnvironment>();
    }

    /// <summary>
    /// Sets name, slug and description through the Change methods, so a blank name or a slug
    /// rejected by Ensure.SlugIsValid makes construction fail.
    /// </summary>
    public FeatureToggle(
        FeatureToggleId id,
        SpaceId spaceId,
        Project project,
        string name,
        string slug,
        string description,
        DateTimeOffset created)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = project.Id.ToProjectId();
        ChangeName(name);
        ChangeSlug(slug);
        ChangeDescription(description);
        Created = created;
        environments = new HashSet<FeatureToggleEnvironment>();
    }

    /// <summary>
    /// A blank name makes construction throw before the event is raised, so a rejected toggle never
    /// produces a created event.
    /// </summary>
    public static FeatureToggle Create(
        FeatureToggleId id,
        SpaceId spaceId,
        Project project,
        string name,
        string description,
        DateTimeOffset created)
    {
        var slug = SlugGenerator.GenerateSlug(name, _ => false);
        var toggle = new FeatureToggle(id, spaceId, project, name, slug, description, created);

        toggle.DomainEvents.Raise(new FeatureCreatedDomainEvent(toggle));

        return toggle;
    }

    public FeatureToggleId Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ProjectId ProjectId { get; private set; }
    public string Name { get; private set; }
    public string Slug { get; private set; }
    public string Description { get; private set; }
    public DateTimeOffset Created { get; private set; }
    public bool DefaultIsEnabled { get; private set; }

    /// <summary>
    /// The getter returns the live set as read-only. The private setter copies the items into a new
    /// HashSet, so later changes to the source collection do not reach the toggle.
    /// </summary>
    public IReadOnlySet<FeatureToggleEnvironment> Environments
    {
        get
        {
            return environments;
        }
        private set
        {
            var envSet = new HashSet<FeatureToggleEnvironment>();
            foreach (var environment in value)
            {
                envSet.Add(environment);
            }
            environments = envSet;
        }
    }

    /// <summary>
    /// Whitespace-only names throw, while valid names are stored untrimmed, so " Beta " keeps its
    /// spaces.
    /// </summary>
    public void ChangeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("Name cannot be empty");
        }

        Name = name;
    }

    public void ChangeSlug(string slug)
    {
        // An unchanged slug returns before validation runs.
        if (Slug == slug)
        {
            return;
        }

        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public void ChangeDescription(string description)
    {
        Description = description;
    }

    public void ChangeDefaultIsEnabled(bool isEnabled)
    {
        DefaultIsEnabled = isEnabled;
    }

    public void RemoveAllEnvironments()
    {
        environments.Clear();
    }

    public void RemoveIfExists(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        environments.RemoveWhere(x => x.DeploymentEnvironmentId == deploymentEnvironmentId);
    }

    /// <summary>
    /// Removing first lets a replacement succeed at the cap: with 1000 entries, re-adding an
    /// existing environment drops to 999 and adds back, while a new environment throws and leaves
    /// the set unchanged.
    /// </summary>
    public void AddEnvironment(FeatureToggleEnvironment toggle)
    {
        RemoveIfExists(toggle.DeploymentEnvironmentId);
        if (environments.Count >= 1000)
        {
            throw new DomainException($"Cannot create more than {1000} environments per feature toggle");
        }

        environments.Add(toggle);
    }

    /// <summary>
    /// Always builds a fresh entry, so settings applied to this environment's old entry, such as a
    /// minimum version, are not carried over when AddEnvironment replaces it.
    /// </summary>
    public void ToggleOnForEnvironment(
        DeploymentEnvironmentId deploymentEnvironmentId,
        IEnumerable<TenantId> tenantIds,
        int percentage,
        IEnumerable<TenantId> excludedTenantIds,
        IEnumerable<TagCanonicalId> tenantTags,
        IEnumerable<TagCanonicalId> excludedTenantTags,
        IEnumerable<KeyValuePair<string, string>> segments,
        DateTimeOffset now)
    {
        // Each sequence is materialised once so the Any checks and the later calls read the same
        // items; a null sequence throws ArgumentNullException here.
        tenantIds = tenantIds.ToArray();
        excludedTenantIds = excludedTenantIds.ToArray();
        tenantTags = tenantTags.ToArray();
        excludedTenantTags = excludedTenantTags.ToArray();
        segments = segments.ToArray();

        var newToggleEnvironment = new FeatureToggleEnvironment(
            Id,
            deploymentEnvironmentId,
            now);

        // Percentage is always set, while each filter below is applied only when its input has at
        // least one item.
        newToggleEnvironment.WithRolloutPercentage(percentage);

        if (tenantIds.Any())
        {
            newToggleEnvironment.ForTenants(tenantIds);
        }

        if (excludedTenantIds.Any())
        {
            newToggleEnvironment.ExcludingTenants(excludedTenantIds);
        }

        if (tenantTags.Any())
        {
            newToggleEnvironment.ForTenantTags(tenantTags);
        }

        if (excludedTenantTags.Any())
        {
            newToggleEnvironment.ExcludingTenantTags(excludedTenantTags);
        }

        if (segments.Any())
        {
            newToggleEnvironment.ForSegments(segments);
        }

        AddEnvironment(newToggleEnvironment);
    }

    public void WithMinimumVersionForEnvironment(DeploymentEnvironmentId deploymentEnvironmentId, string minimumVersion)
    {
        if (environments.None(x => x.DeploymentEnvironmentId == deploymentEnvironmentId))
        {
            throw new DomainException($"Environment {deploymentEnvironmentId} not found");
        }
        // Single depends on AddEnvironment keeping one entry per environment id.
        environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).WithMinimumVersion(minimumVersion);
    }

    /// <summary>
    /// Returns null rather than throwing when the environment has no entry.
    /// </summary>
    public FeatureToggleEnvironment? GetEnvironment(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        return environments.FirstOrDefault(x => x.DeploymentEnvironmentId == deploymentEnvironmentId);
    }

    /// <summary>
    /// A missing environment surfaces as InvalidOperationException from Single rather than the
    /// DomainException used above.
    /// </summary>
    public void Enable(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).Enable();
    }

    public void Disable(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).Disable();
    }
}
