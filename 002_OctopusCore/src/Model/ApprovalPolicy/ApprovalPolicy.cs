/*
 * Defines the approval policy aggregate and its Entity Framework Core mapping. A policy belongs to
 * one space and holds a name, an optional description, tag and approver reference collections, and
 * a minimum approver count. The public constructor routes name, description and minimum count
 * through the same Change methods used for later edits, so every value is validated the same way
 * whether set at creation or afterwards. The configuration class sets the key and makes
 * DataVersion the row-version concurrency token.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Extensions;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ApprovalPolicy;

[Table("ApprovalPolicy")]
[UniqueConstraint("ApprovalPolicyUniqueNamePerSpace", "This approval policy name has already been used. Please choose a different name.", nameof(Name), nameof(SpaceId))]
public class ApprovalPolicy : Aggregate, IMayHaveSpace, IId<ApprovalPolicyId>, ICanBePersisted, INamed
{
    /// <summary>
    /// Runs no validation and leaves Id, SpaceId and Name at their null! defaults until they are
    /// assigned.
    /// </summary>
    protected ApprovalPolicy()
    {
    }

    public ApprovalPolicy(ApprovalPolicyId id,
        SpaceId spaceId,
        string name,
        string? description,
        int? minimumApproversRequired)
    {
        Id = id;
        SpaceId = spaceId;
        // MemberNotNull on ChangeName tells the compiler that Name is set here, so the constructor
        // compiles without nullable warnings.
        ChangeName(name);
        ChangeDescription(description);
        // Passing null stores the default of 2 rather than failing.
        ChangeMinimumApproversRequired(minimumApproversRequired);
    }

    public ApprovalPolicyId Id { get; private set; } = null!;
    public SpaceId SpaceId { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public ReferenceCollection<TagCanonicalId> ProjectTags { get; private set; } = new();
    public ReferenceCollection<TagCanonicalId> EnvironmentTags { get; private set; } = new();
    public ReferenceCollection<UserId> ApprovingUserIds { get; private set; } = new();
    public ReferenceCollection<TeamId> ApprovingTeamIds { get; private set; } = new();
    public int MinimumApproversRequired { get; private set; }

    [MemberNotNull(nameof(Name))]
    public void ChangeName(string name)
    {
        // Validation runs on the untrimmed input, but the trimmed value is what gets stored.
        Ensure.NameIsValid(name, nameof(Name));
        Name = name.Trim();
    }

    public void ChangeDescription(string? description)
    {
        // The 10240-character limit is checked before trimming, and a null description stays null.
        if (description is not null)
            Ensure.LengthIsNotGreaterThan(description, 10240, nameof(Description));
        Description = description?.Trim();
    }

    public void ChangeEnvironmentTags(ReferenceCollection<TagCanonicalId>? environmentTags)
    {
        // A null or empty argument becomes a new empty collection, so the property never ends up
        // null. The whole collection is replaced rather than edited in place. The three methods
        // that follow work the same way.
        EnvironmentTags = new ReferenceCollection<TagCanonicalId>(environmentTags.IsNullOrEmpty() ? [] : environmentTags);
    }

    public void ChangeProjectTags(ReferenceCollection<TagCanonicalId>? projectTags)
    {
        ProjectTags = new ReferenceCollection<TagCanonicalId>(projectTags.IsNullOrEmpty() ? [] : projectTags);
    }

    public void ChangeApprovingUserIds(ReferenceCollection<UserId>? approvers)
    {
        ApprovingUserIds = new ReferenceCollection<UserId>(approvers.IsNullOrEmpty() ? [] : approvers);
    }

    public void ChangeApprovingTeamIds(ReferenceCollection<TeamId>? approvers)
    {
        ApprovingTeamIds = new ReferenceCollection<TeamId>(approvers.IsNullOrEmpty() ? [] : approvers);
    }

    public void ChangeMinimumApproversRequired(int? minimumApproversRequired)
    {
        // Example: null stores 2, and 5 is checked against the bounds 0 and 100 before being
        // stored as 5.
        if (!minimumApproversRequired.HasValue)
        {
            MinimumApproversRequired = 2;
            return;
        }

        Ensure.IsGreaterThan(minimumApproversRequired, 0, nameof(minimumApproversRequired));
        Ensure.IsLessThan(minimumApproversRequired, 100, nameof(minimumApproversRequired));

        MinimumApproversRequired = minimumApproversRequired.Value;
    }
}

public class ApprovalPolicyEntityTypeConfiguration : IEntityTypeConfiguration<ApprovalPolicy>
{
    public void Configure(EntityTypeBuilder<ApprovalPolicy> builder)
    {
        // IsRowVersion makes DataVersion the concurrency token, so an update based on a stale row
        // version fails instead of overwriting newer data.
        builder.Property(x => x.DataVersion).IsRowVersion();
        builder.HasKey(x => x.Id);
    }
}
