/*
 * Maps CompliancePolicyVersion to its table for Entity Framework Core. It sets length limits on
 * the string columns, a text conversion for the violation action, a row-version concurrency token
 * and an optional one-to-one link to ActiveCompliancePolicyVersion.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.CompliancePolicies;

public class CompliancePolicyVersionEntityTypeConfiguration : IEntityTypeConfiguration<CompliancePolicyVersion>
{
    public void Configure(EntityTypeBuilder<CompliancePolicyVersion> builder)
    {
        builder.HasKey(e => e.Id);
        builder.Property(e => e.PolicySlug).HasMaxLength(LengthLimitConstants.SlugLength);
        builder.Property(e => e.Version).HasMaxLength(PackageLimits.VersionLength);
        builder.Property(e => e.PublishedDate);
        builder.Property(e => e.GitRef).HasMaxLength(LengthLimitConstants.GitRefLength);
        builder.Property(e => e.GitCommit).HasMaxLength(LengthLimitConstants.GitCommitLength);
        builder.Property(e => e.Name).HasMaxLength(LengthLimitConstants.PolicyNameLength);
        builder.Property(e => e.Description).HasMaxLength(LengthLimitConstants.PolicyDescriptionLength);
        builder.Property(e => e.ViolationReason).HasMaxLength(LengthLimitConstants.ViolationReasonLength);
        // The action is stored as its "block" or "warn" text, and any other stored value throws
        // FormatException when the row is materialized.
        builder.Property(e => e.ViolationAction).HasMaxLength(50)
            .HasConversion(action => action.ToString(), sql => CompliancePolicyViolationAction.Parse(sql, CultureInfo.InvariantCulture));
        builder.Property(e => e.Scope).HasMaxLength(LengthLimitConstants.PolicyScopeLength);
        builder.Property(e => e.Conditions).HasMaxLength(LengthLimitConstants.PolicyConditionsLength);

        // As a row version, EF Core checks this value on update, so saving a stale copy of the
        // entity raises a concurrency error.
        builder.Property(e => e.DataVersion).IsRowVersion();

        // The foreign key sits on ActiveCompliancePolicyVersion.VersionId, so a version has no
        // active row unless one points to it. With AutoInclude that row loads with every query,
        // which keeps IsActive accurate without an explicit Include.
        builder.HasOne<ActiveCompliancePolicyVersion>(CompliancePolicyVersion.PropertyActiveVersion)
            .WithOne()
            .HasForeignKey<ActiveCompliancePolicyVersion>(a => a.VersionId)
            .IsRequired(false);
        builder.Navigation(CompliancePolicyVersion.PropertyActiveVersion).AutoInclude();
    }
}
