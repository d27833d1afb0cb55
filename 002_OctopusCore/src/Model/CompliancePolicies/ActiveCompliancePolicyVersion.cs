/*
 * Keeps one record per compliance policy slug that says which published version of that policy is
 * active, and maps the record to a database table through Entity Framework Core. Create builds a
 * new record from a published CompliancePolicyVersion and an id that the caller allocates. Later
 * activations for the same slug go through Replace on the loaded record instead of adding a row,
 * because the unique constraint on PolicySlug forbids a second row. The slug never changes after
 * construction, while VersionId, Version and ActivatedDate are always updated together.
 */
using System;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.CompliancePolicies
{
    /// <summary>
    /// Allows at most one row per PolicySlug, and inserting a second row fails with the message
    /// given here. To activate a new version for a slug that already has a row, load the existing
    /// record and call Replace on it.
    /// </summary>
    [UniqueConstraint(
        "ActiveCompliancePolicyVersionUniquePolicySlug",
        "An active compliance policy version for this slug already exists. Please update existing record instead",
        ["PolicySlug"]
    )]
    public class ActiveCompliancePolicyVersion : Aggregate, IId<ActiveCompliancePolicyVersionId>, ICanBePersisted
    {
        public ActiveCompliancePolicyVersionId Id { get; }

        public CompliancePolicyVersionId VersionId { get; private set; } = null!;
        /// <summary>
        /// This property has no setter, so only the constructor assigns it. Replace depends on that
        /// when it compares incoming versions against this slug.
        /// </summary>
        public string PolicySlug { get; }
        public string Version { get; private set; } = null!;
        public DateTimeOffset ActivatedDate { get; private set; }

        private ActiveCompliancePolicyVersion(
            ActiveCompliancePolicyVersionId id,
            CompliancePolicyVersionId versionId,
            string policySlug,
            string version,
            DateTimeOffset activatedDate)
        {
            Id = id;
            VersionId = versionId;
            PolicySlug = policySlug;
            Version = version;
            ActivatedDate = activatedDate;
        }

        /// <summary>
        /// Copies the id, slug and version label from the published version, and uses timestamp as
        /// ActivatedDate. The record's own id comes from allocatedId, not from the version.
        /// </summary>
        public static ActiveCompliancePolicyVersion Create(
            CompliancePolicyVersion version,
            DateTimeOffset timestamp,
            ActiveCompliancePolicyVersionId allocatedId)
        {
            return new ActiveCompliancePolicyVersion(
                allocatedId,
                version.Id,
                version.PolicySlug,
                version.Version,
                timestamp);
        }

        /// <summary>
        /// Throws DomainValidationException with a single failure keyed on PolicySlug when the
        /// version belongs to another slug. The check runs before any assignment, so a rejected
        /// call leaves VersionId, Version and ActivatedDate unchanged.
        /// </summary>
        public void Replace(CompliancePolicyVersion version, DateTimeOffset timestamp)
        {
            if (version.PolicySlug != PolicySlug)
            {
                throw new DomainValidationException(
                    new ValidationResult([
                        new ValidationFailure(
                            nameof(PolicySlug),
                            $"Cannot set active compliance policy version of slug '{PolicySlug}' to a version of different slug '{version.PolicySlug}'")
                    ]));
            }

            VersionId = version.Id;
            Version = version.Version;
            ActivatedDate = timestamp;
        }
    }

    /// <summary>
    /// Entity mapping - IEntityTypeConfiguration{T}
    /// </summary>
    public class ActiveCompliancePolicyVersionEntityTypeConfiguration
        : IEntityTypeConfiguration<ActiveCompliancePolicyVersion>
    {
        public void Configure(
            EntityTypeBuilder<ActiveCompliancePolicyVersion> builder)
        {
            builder.HasKey(e => e.Id);

            builder.Property(e => e.VersionId)
                .HasMaxLength(50)
                .IsRequired();

            builder.Property(e => e.PolicySlug)
                .HasMaxLength(210)
                .IsRequired();

            builder.Property(e => e.Version)
                .HasMaxLength(255)
                .IsRequired();

            builder.Property(e => e.ActivatedDate);

            // Marking DataVersion as a row version makes it a concurrency token. If two saves race
            // on the same row, the one that saves second fails instead of silently overwriting the
            // first.
            builder.Property(e => e.DataVersion)
                .IsRowVersion();
        }
    }
}
