/*
 * Abstract aggregate for a team, either in a space or system-wide when SpaceId is null. It holds
 * the fixed ids of the built-in teams and the rules for which teams may be deleted, renamed or
 * have roles changed. Subclasses decide membership, member changes and auditing. Import rebuilds
 * the right subclass from a TeamExport, and Export wraps the team in one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Model.Users;

[CanBeInSystemPartition]
[UniqueConstraint("TeamNameUniquePerSpace", "A team with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
[UniqueConstraint("TeamSlugUnique", "A team with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(Slug))]
[UniqueConstraint("TeamUserUnique", "A team with this user already exists. Please choose a different user.", nameof(Id))]
[SplitQuery]
[Table("Team")]
public abstract class Team : Aggregate, IId<string>, INamed, IDocument, ICanChangeSlug, IHaveSlug, ICanChangeSpace, ICanBeFullTableCached<string>, IAuditable<TeamAudit>, IExportable<Team, TeamExport>
{
    public abstract bool CanChangeMembers { get; }
    public void ChangeSpaceId(SpaceId? spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Stores every value exactly as given, with no trimming or validation, and raises no domain
    /// event.
    /// </summary>
    protected Team(SpaceId? spaceId, string id, string name, string slug)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
        Slug = slug;
        TeamExternalSecurityGroups = new HashSet<TeamExternalSecurityGroup>();
    }

    /// <summary>
    /// Trims the name and sends the description and slug through their Change methods, so both are
    /// validated. The created event is raised last, after every field is set.
    /// </summary>
    protected Team(SpaceId? spaceId, TeamId id, string name, string slug, string? description)
    {
        SpaceId = spaceId;
        Id = id.Value;
        Name = name.Trim();
        ChangeDescription(description);
        ChangeSlug(slug);
        TeamExternalSecurityGroups = new HashSet<TeamExternalSecurityGroup>();
        DomainEvents.Raise(new TeamCreatedDomainEvent(this));
    }

    protected Team(TeamExport input)
    {
        SpaceId = input.SpaceId;
        Id = input.Id!;
        Name = input.Name!;
        Description = input.Description!;
        Slug = input.Slug;
        // External security groups are rebuilt from their export form by the converter, not
        // validated here.
        TeamExternalSecurityGroups = TeamExternalSecurityGroupsPropertyConverter.Import(input.ExternalSecurityGroups);
        LastModified = input.LastModified;
    }

    public static readonly string OctopusAdministratorsTeamId = "teams-administrators";
    public static readonly string OctopusManagersTeamId = "teams-managers";
    public static readonly string EveryoneTeamId = "teams-everyone";
    /// <summary>
    /// A space manager team's id is this prefix plus the space id, as SpaceManagersTeamIdFor builds
    /// it.
    /// </summary>
    public static readonly string SpaceManagersTeamIdPrefix = "teams-spacemanagers-";
    public static readonly string DefaultSpaceManagersTeamId = "teams-spacemanagers-Spaces-1";
    public static readonly string SpaceManagerTeamName = "Space Managers";

    protected const string OctopusIdExternalGroupId = "octopusid-admin";
    public SpaceId? SpaceId { get; private set; }
    public string Id { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; } = null!;
    public string Slug { get; private set; } = null!;
    /// <summary>
    /// For example, slug "devs" with no space gives "global/devs", the same slug in a space gives
    /// "devs", and an empty slug gives an empty string.
    /// </summary>
    public string OclFriendlySlug => string.IsNullOrEmpty(Slug) ? string.Empty : SpaceId is not null ? Slug : $"global/{Slug}";

    public IReadOnlySet<TeamExternalSecurityGroup>? TeamExternalSecurityGroups { get; protected set; }

    /// <summary>
    /// Blocks the three fixed ids and any id starting with the space manager prefix, such as
    /// "teams-spacemanagers-Spaces-2". A null Id counts as deletable.
    /// </summary>
    public bool CanBeDeleted =>
        !string.Equals(OctopusAdministratorsTeamId, Id) &&
        !string.Equals(OctopusManagersTeamId, Id) &&
        !string.Equals(EveryoneTeamId, Id) &&
        !(Id?.StartsWith(SpaceManagersTeamIdPrefix) ?? false);

    public bool CanBeRenamed => CanBeDeleted;

    /// <summary>
    /// Only the administrators team has locked roles; the other built-in teams can still change
    /// roles.
    /// </summary>
    public bool CanChangeRoles => !string.Equals(OctopusAdministratorsTeamId, Id);

    [MemberNotNull(nameof(Slug))]
    public void ChangeSlug(string? slug)
    {
        // An unchanged slug returns before validation runs.
        if (Slug == slug)
            return;
        Ensure.SlugIsValid(slug);
        Slug = slug!;
    }

    /// <summary>
    /// A null space id yields just the bare prefix.
    /// </summary>
    public static string SpaceManagersTeamIdFor(SpaceId? spaceId) => SpaceManagersTeamIdPrefix + spaceId;

    public void ChangeName(string? newName)
    {
        // Checks run in this order: empty, the reserved word "all" in any case, the 1 to 200
        // length limit, then the built-in rename rule.
        if (string.IsNullOrEmpty(newName))
        {
            throw new DomainException("'Name' must not be empty.");
        }

        if (string.Equals(newName, "all", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("'Name' must not be equal to 'all'.");
        }
        if (newName.Length is < 1 or > 200)
        {
            throw new DomainException($"'Name' must be between 1 and 200 characters. You entered {newName.Length} characters.");
        }

        // A built-in team may resubmit its current name unchanged, so an update form that sends
        // "Space Managers" back still passes.
        if (!CanBeRenamed && newName != Name)
        {
            throw new DomainException("The built-in teams cannot be renamed.");
        }

        // Trimming happens after the checks, so the length limit counts any surrounding
        // whitespace.
        Name = newName.Trim();
    }

    public void ChangeDescription(string? newDescription)
    {
        // The description is checked against 10240 by TrimAndVerifyLengthLessThan, and a null
        // result is stored as an empty string.
        Description = newDescription.TrimAndVerifyLengthLessThan(10240) ?? string.Empty;
    }

    public abstract bool ContainsMember(IUser user);

    public abstract TeamAudit Audit();
    /// <summary>
    /// Only the Everyone id maps to EveryoneTeam. Every other id, including the other built-in
    /// teams, becomes a ConfigurableTeam.
    /// </summary>
    public static Team Import(TeamExport other)
    {
        if (other.Id == EveryoneTeamId)
            return new EveryoneTeam(other);

        return new ConfigurableTeam(other);
    }

    public TeamExport Export()
    {
        return new TeamExport(this);
    }
}
