/*
 * Models one user's approval decision against a server task approval, together with its Entity
 * Framework Core mapping. Identity, user, space, task approval and name are init-only, while
 * status and notes can change later through their Change methods. The unique constraint on UserId
 * and ServerTaskApprovalId allows only one approval per user for each task approval. The
 * configuration indexes ServerTaskApprovalId so approvals can be looked up by their task approval.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.ServerTaskApproval;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Approvals;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Approvals;

[Table("Approval")]
[UniqueConstraint("ApprovalUserServerTaskApproval",
    "This user has already submitted an approval for the specified server task approval.", nameof(UserId),
    nameof(ServerTaskApprovalId))]
public class Approval : Aggregate, IId<ApprovalId>, ICanBePersisted, IMayHaveSpace
{
    protected Approval()
    {
    }

    public Approval(ApprovalId id,
        UserId userId,
        SpaceId spaceId,
        ServerTaskApprovalId serverTaskApprovalId,
        string name,
        ApprovalStatusType status,
        string? notes)
    {
        // The constructor stores notes as given; the 10240-character length check is applied only
        // by ChangeNotes.
        Id = id;
        UserId = userId;
        SpaceId = spaceId;
        ServerTaskApprovalId = serverTaskApprovalId;
        Name = name;
        Status = status;
        Notes = notes;
    }

    public ApprovalId Id { get; init; }
    public SpaceId SpaceId { get; init; }
    public UserId UserId { get; init; }
    public ServerTaskApprovalId ServerTaskApprovalId { get; init; }
    public string Name { get; init; }
    public ApprovalStatusType Status { get; private set; }
    public string? Notes { get; private set; }

    public void ChangeNotes(string? notes)
    {
        Ensure.LengthIsNotGreaterThan(notes, 10240, nameof(notes));
        Notes = notes;
    }

    public void ChangeStatus(ApprovalStatusType status)
    {
        // Any status value is accepted; there is no check on which transitions are allowed.
        Status = status;
    }
}

public class ApprovalEntityTypeConfiguration : IEntityTypeConfiguration<Approval>
{
    public void Configure(EntityTypeBuilder<Approval> builder)
    {
        builder.HasKey(x => x.Id);
        // The row version makes concurrent updates to the same approval fail rather than one
        // silently overwriting the other.
        builder.Property(x => x.DataVersion).IsRowVersion();
        builder.HasIndex(x => x.ServerTaskApprovalId);
    }
}
