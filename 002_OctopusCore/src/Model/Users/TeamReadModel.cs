/*
 * Read-only projection of a team, with members and external security groups. Every property is
 * required and init-only, so each must be set in the object initializer. Its permission flags
 * repeat Team's built-in id rules using Team's constants.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users;

/// <summary>
/// Lightweight, read-only projection of Team entities used for query-layer implementations
/// that need access to team membership.
/// </summary>
[CanBeInSystemPartition]
public sealed class TeamReadModel : IId, IId<string>, ICanBePersisted, INamed, IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes
{
    public required SpaceId? SpaceId { get; init; }
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string? Description { get; init; }
    public required string Slug { get; init; }
    public required DateTimeOffset LastModified { get; init; }
    public required IReadOnlySet<TeamReadModelMember> TeamMembers { get; init; }
    public required IReadOnlySet<TeamReadModelExternalSecurityGroup> TeamExternalSecurityGroups { get; init; }

    /// <summary>
    /// Same checks as Team.CanBeDeleted, so changing the built-in ids on Team changes both.
    /// </summary>
    public bool CanBeDeleted =>
        !string.Equals(Team.OctopusAdministratorsTeamId, Id) &&
        !string.Equals(Team.OctopusManagersTeamId, Id) &&
        !string.Equals(Team.EveryoneTeamId, Id) &&
        !(Id?.StartsWith(Team.SpaceManagersTeamIdPrefix) ?? false);

    public bool CanBeRenamed => CanBeDeleted;

    /// <summary>
    /// Here only the Everyone team has fixed membership, whereas Team leaves this decision to its
    /// subclasses.
    /// </summary>
    public bool CanChangeMembers => !string.Equals(Team.EveryoneTeamId, Id);

    public bool CanChangeRoles => !string.Equals(Team.OctopusAdministratorsTeamId, Id);
}

public sealed record TeamReadModelMember(UserId UserId);
