/*
 * Models a feature toggle that belongs to a project and space, and decides whether it is on for a
 * given deployment environment, tenant and set of segment values. The toggle holds at most one
 * FeatureToggleEnvironment per environment id, because every method that adds a setting first
 * removes any existing entry for that id. Enable, Disable and WithMinimumVersionForEnvironment
 * look up that single entry with Single. Evaluate reads the entry's strategy, tenant lists,
 * rollout percentage and segments. For a percentage rollout, it places each tenant in a stable
 * bucket from 1 to 100 by hashing the toggle's name together with the tenant id.
 */
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Toggles.Events;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Validation;
using Octopus.Data;
using Octopus.Shared.Util;
using Octopus.CoreUtilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Octopus.Core.Model.Toggles;

[Table("FeatureToggle")]
public class FeatureToggle : Aggregate, IDocument<FeatureToggleId>, IMayHaveSpace
{
    HashSet<FeatureToggleEnvironment> environments;

    /// <summary>
    /// Encodes the text as UTF-8 and then as Base64, so "a" becomes "YQ==".
    /// </summary>
    public static string AsBase64String(string input)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// Joins the installation, project and environment ids with colons and appends the tenant id
    /// only when one is given, then Base64-encodes the result; the subject for a tenant therefore
    /// differs from the one for the same environment without a tenant.
    /// </summary>
    public static string BuildClientIdentifierSubject(Guid installationId, ProjectId projectId,
        DeploymentEnvironmentId environmentId, TenantId tenantId)
    {
        return tenantId == null
            ? AsBase64String($"{installationId}:{projectId.Value}:{environmentId.Value}")
            : AsBase64String($"{installationId}:{projectId.Value}:{environmentId.Value}:{tenantId.Value}");
    }

    /// <summary>
    /// Assigns the values as given, without the empty-name check or the slug validation that the
    /// public constructor applies.
    /// </summary>
    FeatureToggle(IEntityType _, FeatureToggleId id, SpaceId spaceId, ProjectId projectId, string name,
        string slug, string description)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        Slug = slug;
        Description = description;
        environments = new HashSet<FeatureToggleEnvironment>();
    }

    /// <summary>
    /// Runs name and slug through ChangeName and ChangeSlug, so an empty or whitespace name throws
    /// DomainException and the slug must pass Ensure.SlugIsValid; the toggle starts with no
    /// environments.
    /// </summary>
    public FeatureToggle(FeatureToggleId id, SpaceId spaceId, ProjectId projectId, string name,
        string slug, string description)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        ChangeName(name);
        ChangeSlug(slug);
        Description = ChangeDescription(description);
        environments = new HashSet<FeatureToggleEnvironment>();
    }

    /// <summary>
    /// Derives the slug from the name, passing a callback that always returns false, and raises
    /// FeatureCreatedDomainEvent only after construction has passed validation.
    /// </summary>
    public static FeatureToggle Create(FeatureToggleId id, SpaceId spaceId, ProjectId projectId, string name,
        string description)
    {
        var slug = SlugGenerator.GenerateSlug(name, _ => false);

        var toggle = new FeatureToggle(id, spaceId, projectId, name,
            slug, description);

        toggle.DomainEvents.Raise(new FeatureCreatedDomainEvent(toggle));
        return toggle;
    }

    public FeatureToggleId Id { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public ProjectId ProjectId { get; private set; }
    public string Name { get; private set; }
    public string Slug { get; private set; }
    public string Description { get; private set; }
    public bool DefaultIsEnabled { get; private set; }

    /// <summary>
    /// The getter hands out the live set as read-only, while the setter copies the incoming items
    /// into a new HashSet, so later changes to the caller's collection do not reach the toggle.
    /// </summary>
    public IReadOnlySet<FeatureToggleEnvironment> Environments
    {
        get => environments;
        private set
        {
            var environments = new HashSet<FeatureToggleEnvironment>();
            foreach (var env in value) environments.Add(env);
            this.environments = environments;
        }
    }

    public void ChangeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Name cannot be empty");
        Name = name;
    }

    /// <summary>
    /// Validation runs only when the slug actually changes; setting the current value again returns
    /// early.
    /// </summary>
    public void ChangeSlug(string slug)
    {
        if (Slug == slug) return;

        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public string ChangeDescription(string description)
    {
        Description = description;
        return Description;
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
    /// Replaces any entry for the same environment id rather than adding a second one, which keeps
    /// the Single lookups below from finding duplicates.
    /// </summary>
    public void AddEnvironment(FeatureToggleEnvironment toggle)
    {
        RemoveIfExists(toggle.DeploymentEnvironmentId);
        environments.Add(toggle);
    }

    public void ToggleOnForEntireEnvironment(DeploymentEnvironmentId deploymentEnvironmentId,
        IEnumerable<TenantId> excludedTenantIds)
    {
        RemoveIfExists(deploymentEnvironmentId);

        var environment = new FeatureToggleEnvironment(Id, deploymentEnvironmentId, ToggleStrategy.EntireEnvironment);
        environment.ExcludingTenants(excludedTenantIds);

        environments.Add(environment);
    }

    /// <summary>
    /// Builds a fresh Targeted entry and calls each builder only when its input is non-empty or
    /// present, so an empty tenant list or a null percentage leaves the entry's own defaults
    /// untouched.
    /// </summary>
    public void ToggleOnForTargets(DeploymentEnvironmentId deploymentEnvironmentId, IEnumerable<TenantId> tenantIds,
        int? percentage, IEnumerable<TenantId> excludedTenantIds, IEnumerable<KeyValuePair<string, string>> segments)
    {
        RemoveIfExists(deploymentEnvironmentId);
        var environment = new FeatureToggleEnvironment(Id, deploymentEnvironmentId, ToggleStrategy.Targeted);

        if (tenantIds.Any()) environment.ForTenants(tenantIds);

        if (percentage.HasValue) environment.WithRolloutPercentage(percentage.Value);

        if (excludedTenantIds.Any()) environment.ExcludingTenants(excludedTenantIds);

        if (segments.Any())
            environment.ForSegments(segments);

        environments.Add(environment);
    }

    /// <summary>
    /// Fails with a DomainException naming the environment when it has no entry; otherwise exactly
    /// one entry exists and gets the minimum version.
    /// </summary>
    public void WithMinimumVersionForEnvironment(DeploymentEnvironmentId deploymentEnvironmentId, string minimumVersion)
    {
        if (this.environments.None(x => x.DeploymentEnvironmentId == deploymentEnvironmentId))
            throw new DomainException($"Environment {deploymentEnvironmentId} not found");

        this.environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).WithMinimumVersion(minimumVersion);
    }

    public FeatureToggleEnvironment? GetEnvironment(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        return environments
            .FirstOrDefault(x => x.DeploymentEnvironmentId == deploymentEnvironmentId);
    }

    /// <summary>
    /// Single throws InvalidOperationException when the environment has no entry, because there is
    /// no existence check like the one in WithMinimumVersionForEnvironment.
    /// </summary>
    public void Enable(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).Enable();
    }

    public void Disable(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        environments.Single(x => x.DeploymentEnvironmentId == deploymentEnvironmentId).Disable();
    }

    /// <summary>
    /// Returns false when the environment has no entry. An excluded tenant is off regardless of
    /// strategy. EntireEnvironment returns the entry's IsEnabled flag. For Targeted, the entry must
    /// be enabled and the tenant must match, and when segments are defined at least one of them
    /// must match too.
    /// </summary>
    public bool Evaluate(DeploymentEnvironmentId deploymentEnvironmentId, TenantId? tenantId = null, Dictionary<string, string>? segments = null)
    {
        var environment = environments
            .FirstOrDefault(x => x.DeploymentEnvironmentId == deploymentEnvironmentId);

        if (environment == null) return false;

        // This exclusion check comes before the strategy check, so it also applies to
        // EntireEnvironment entries.
        if (tenantId is not null && environment.ExcludedTenants.Any(t => t.TenantId == tenantId)) return false;

        if (environment.ToggleStrategy == ToggleStrategy.EntireEnvironment)
            return environment.IsEnabled;

        if (environment.ToggleStrategy == ToggleStrategy.Targeted)
        {
            // With SpecificTenants, a tenant matches if listed, or if its bucket (1–100) is at most
            // RolloutPercentage. For example, a percentage of 20 takes buckets 1–20, which is
            // about 20%.
            var targetingMatches = environment.TenantTargetingStrategy switch
            {
                TenantTargetingStrategy.AllTenants => true,
                TenantTargetingStrategy.SpecificTenants => environment.Tenants.Any(x => x.TenantId == tenantId) ||
                                                           (tenantId is not null && environment.RolloutPercentage != null
                                                                                 && GetNormalizedNumber(tenantId) <=
                                                                                 environment.RolloutPercentage),
                _ => throw new ArgumentOutOfRangeException()
            };

            // Example: the strategy is SpecificTenants, the tenant is not listed,
            // RolloutPercentage is 30 and the tenant's bucket is 25; because 25 ≤ 30 the targeting
            // matches, and with IsEnabled true this is true.
            var shouldBeEnabled = environment.IsEnabled && targetingMatches;

            // When the entry defines segments but the caller passes none, the toggle is off even
            // if targeting matched.
            if (environment.Segments.Any() && segments == null)
                return false;

            if (environment.Segments.Any() && segments != null)
            {
                // A single overlap is enough: with the entry defining region=eu, a caller passing
                // region=eu and tier=gold matches, while a caller passing only region=us does not.
                var segmentMatches = environment.Segments.Any(segment => segments.Any(x => x.Key == segment.Key && x.Value == segment.Value));
                shouldBeEnabled = shouldBeEnabled && segmentMatches;
            }

            return shouldBeEnabled;
        }

        // Any strategy other than EntireEnvironment or Targeted evaluates to off.
        return false;
    }

    /// <summary>
    /// Hashes "Name:tenantId" as UTF-8 with 32-bit MurmurHash, takes the first four bytes as an
    /// unsigned int, and maps the value into 1–100. The bucket is stable for a given name and
    /// tenant, but renaming the toggle moves its tenants to other buckets.
    /// </summary>
    int GetNormalizedNumber(TenantId tenantId)
    {
        var data = Encoding.UTF8.GetBytes(Name + ":" + tenantId.Value);
        using var hash1 = Murmur.MurmurHash.Create32(managed: true);
        return (int)(BitConverter.ToUInt32(hash1.ComputeHash(data), 0) % 100) + 1;
    }
}
