using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Extensions;
using System.Collections.Generic;
using System.Linq;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Users;

/// <summary>
/// Represents a collection of external security groups - a security group ID that will be returned from an external authentication provider.
/// If the external user's security groups contain a security group ID included in the collection, the user will be assigned
/// roles that are scoped to the containing Team.
/// </summary>
[UniqueConstraint("UserExternalProvider_Provider", "A security group with this provider already exists for this user.", nameof(Provider))]
[Table("UserExternalProvider")]
public class SecurityGroups : IAuditable<SecurityGroupsAudit>
{
    readonly List<SecurityGroup> groupIds;

    /// <summary>
    /// Keeps the caller's list itself, so later changes through either reference affect the other.
    /// </summary>
    public SecurityGroups(string provider, List<SecurityGroup> groupIds, DateTimeOffset? lastUpdated) : this(provider)
    {
        this.groupIds = groupIds;
        LastUpdated = lastUpdated;
    }

    public SecurityGroups(string provider)
    {
        Provider = provider;
        groupIds = new List<SecurityGroup>();
    }

    public string Provider { get; }
    public IReadOnlyCollection<SecurityGroup> GroupIds => groupIds;
    public DateTimeOffset? LastUpdated { get; private set; }

    /// <summary>
    /// Inserts or updates security groups in the collection.
    /// Groups that are not present in the given list are removed.
    ///
    /// Consider this method to be a bulk update (upsert) and delete operation.
    /// </summary>
    public void ChangeGroups(IReadOnlyCollection<SecurityGroup> newGroups, DateTimeOffset updated)
    {
        // Removal must run before adding so that groups kept in both lists are not touched;
        // equality is by GroupId because SecurityGroup is a record.
        groupIds.RemoveWhere(sg => !newGroups.Contains(sg));
        // Adds only groups not already held, so duplicates in the new list are added once each
        // only if absent beforehand; an empty new list clears every group.
        groupIds.AddRange(newGroups.Where(id => !groupIds.Contains(id)));
        LastUpdated = updated;
    }

    public SecurityGroupsAudit Audit() => new(this);

    public SecurityGroupsExport Export() => new(this);
}

[Table("UserExternalProviderSecurityGroup")]
public record SecurityGroup(string GroupId)
{
    /// <summary>
    /// Null input gives null output, which lets callers map optional group ids without a separate
    /// check.
    /// </summary>
    [return: NotNullIfNotNull("value")]
    public static SecurityGroup? Create(string? value) => value == null ? null : new SecurityGroup(value);
}

public class SecurityGroupsAudit
{
    public SecurityGroupsAudit(SecurityGroups source)
    {
        GroupIds = source.GroupIds.Select(g => g.GroupId).ToArray();
        LastUpdated = source.LastUpdated;
    }

    public string[] GroupIds { get; set; }
    public DateTimeOffset? LastUpdated { get; set; }
}

[IsExportModelFor(typeof(SecurityGroups))]
public class SecurityGroupsExport
{
    [Newtonsoft.Json.JsonConstructor]
    public SecurityGroupsExport()
    {
    }

    public SecurityGroupsExport(SecurityGroups source)
    {
        GroupIds = source.GroupIds.Select(g => g.GroupId).ToArray();
        LastUpdated = source.LastUpdated;
    }

    public string[] GroupIds { get; set; }
    public DateTimeOffset? LastUpdated { get; set; }
}
