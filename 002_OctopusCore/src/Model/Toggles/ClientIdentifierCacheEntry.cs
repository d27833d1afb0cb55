/*
 * Defines a stored record that ties a client identifier string to a space, project, environment
 * and tenant, along with when it was created, and keeps it in the ClientIdentifierCache table.
 * Values are set once through the public constructor, and every property has a private setter. The
 * entry is marked to skip automatic auditing and is excluded from the audit filter document types.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Model.Toggles
{
    /// <summary>
    /// The table name comes from the TableName constant rather than the class name, and saving this
    /// entity writes no automatic audit records.
    /// </summary>
    [SkipAutomaticAuditing]
    [Table(TableName)]
    public class ClientIdentifierCacheEntry : IId<ClientIdentifierCacheEntryId>, ICanBePersisted, IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes
    {
        public const string TableName = "ClientIdentifierCache";

        /// <summary>
        /// Kept protected so Entity Framework can materialise rows, while application code has to
        /// supply every value through the public constructor.
        /// </summary>
        protected ClientIdentifierCacheEntry()
        {
            // EF
        }

        /// <summary>
        /// Stores the arguments exactly as given, with no checks for null or empty values.
        /// </summary>
        public ClientIdentifierCacheEntry(ClientIdentifierCacheEntryId id,
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            string clientIdentifier,
            DateTimeOffset created)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
            ClientIdentifier = clientIdentifier;
            Created = created;
        }

        /// <summary>
        /// Private setters let the persistence layer fill values on load while callers see the
        /// entry as read-only.
        /// </summary>
        public ClientIdentifierCacheEntryId Id { get; private set; }

        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; private set; }
        public DeploymentEnvironmentId EnvironmentId { get; private set; }
        public TenantId TenantId { get; private set; }
        public string ClientIdentifier { get; private set; }
        public DateTimeOffset Created { get; private set; }
    }

    public class ClientIdentifierCacheEntryEntityTypeConfiguration : IEntityTypeConfiguration<ClientIdentifierCacheEntry>
    {
        public void Configure(EntityTypeBuilder<ClientIdentifierCacheEntry> builder)
        {
        }
    }
}
