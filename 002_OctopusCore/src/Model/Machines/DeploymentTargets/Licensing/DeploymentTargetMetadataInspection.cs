/*
 * DeploymentTargetMetadata wraps a required JObject. It can deep-clone the object and can produce
 * a copy in which the strings under its "metadata" key are replaced by SHA-256 hashes.
 * DeploymentTargetMetadataInspection is an aggregate that records one captured metadata snapshot
 * for a target id, with a capture time and a processed time that is set later. The entity
 * configuration stores the metadata through a value converter and uses DataVersion as a row
 * version, which makes it an optimistic concurrency token.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Machines.DeploymentTargets.Licensing
{
    /// <summary>
    /// Ids of this type compare without regard to case.
    /// </summary>
    public class DeploymentTargetMetadataInspectionId : CaseInsensitiveStringTinyType
    {
        public DeploymentTargetMetadataInspectionId(string value) : base(value)
        {
        }
    }

    public class DeploymentTargetMetadata
    {
        readonly JObject innerValue;

        public DeploymentTargetMetadata(JObject value)
        {
            // Null throws DomainException, so every instance holds an object.
            innerValue = value ?? throw new DomainException("The input value must not be null.");
        }

        /// <summary>
        /// Exposes the wrapped JObject itself, not a copy, so changes made through it affect this
        /// instance.
        /// </summary>
        public object Value => innerValue;

        /// <summary>
        /// The deep copy makes edits to the clone independent of this instance.
        /// </summary>
        public DeploymentTargetMetadata Clone()
        {
            var value = DeepClone();
            return new DeploymentTargetMetadata(value);
        }

        JObject DeepClone()
            => (JObject)innerValue.DeepClone();

        /// <summary>
        /// Works on a deep copy, so the wrapped object is never altered. Without a "metadata" key
        /// the copy comes back unchanged, and keys other than "metadata" are never hashed.
        /// </summary>
        public JToken GetSanitizedMetadata()
        {
            var sanitized = DeepClone();
            var metadata = sanitized["metadata"];
            if (metadata == null)
            {
                return sanitized;
            }

            var sanitizedMetadata = Sanitise(metadata);
            sanitized["metadata"] = sanitizedMetadata;

            return sanitized;
        }

        /// <summary>
        /// Recursive. Nested string values are swapped in place in their parent for their hash,
        /// while numbers, booleans and nulls stay. Example: {"a":"x","b":["y",3]} becomes
        /// {"a":hash(x),"b":[hash(y),3]}.
        /// </summary>
        static JToken Sanitise(JToken metadata)
        {
            if (metadata.Type == JTokenType.String)
            {
                var value = metadata.Value<string>();
                metadata.Replace(JToken.FromObject(HashCalculator.Sha256(value!)));
            }

            if (metadata.Type == JTokenType.Object)
            {
                // Replacing a property's value leaves the property itself in place, so walking the
                // live property list is not disturbed.
                foreach (var token in metadata.Children<JProperty>())
                {
                    Sanitise(token.Value);
                }
            }
            else if (metadata.Type == JTokenType.Array)
            {
                // Snapshots the children first because Replace alters the array while it is being
                // walked.
                foreach (var token in metadata.Children().ToList())
                {
                    Sanitise(token);
                }
            }

            return metadata;
        }

        public override string ToString()
        {
            // Serialized on a single line without indentation.
            return innerValue.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    [SkipAutomaticAuditing]
    public class DeploymentTargetMetadataInspection : Aggregate, ICanChangeSpace, IAmExcludedFromAuditFilterDocumentTypes, IId<DeploymentTargetMetadataInspectionId>
    {
        protected DeploymentTargetMetadataInspection(DeploymentTargetMetadataInspectionId id, SpaceId spaceId, string deploymentTargetId, DeploymentTargetMetadata deploymentTargetMetadata, DateTimeOffset capturedAt)
        {
            // Only the target id is checked; a null id or space id is accepted.
            if (string.IsNullOrWhiteSpace(deploymentTargetId)) throw new DomainException("deploymentTargetId must be supplied");

            Id = id;
            SpaceId = spaceId;
            DeploymentTargetId = deploymentTargetId;
            CapturedAt = capturedAt;
            DeploymentTargetMetadata = deploymentTargetMetadata;
        }

        public DeploymentTargetMetadataInspection(DeploymentTargetMetadataInspectionId id,
            SpaceId spaceId,
            string deploymentTargetId, JObject deploymentTargetMetadataJObject, DateTimeOffset capturedAt): this(id, spaceId, deploymentTargetId, new DeploymentTargetMetadata(deploymentTargetMetadataJObject), capturedAt)
        {
        }

        public SpaceId SpaceId { get; private set; }
        public DeploymentTargetMetadataInspectionId Id { get; private set; }
        public string DeploymentTargetId { get; private set; }
        public DeploymentTargetMetadata DeploymentTargetMetadata { get; private set; }
        public DateTimeOffset CapturedAt { get; private set; }
        /// <summary>
        /// Null until Processed is called; a repeat call overwrites the earlier time.
        /// </summary>
        public DateTimeOffset? ProcessedAt { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void Processed(DateTimeOffset processedAt)
        {
            ProcessedAt = processedAt;
        }
    }

    public class DeploymentTargetMetadataInspectionEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentTargetMetadataInspection>
    {
        public void Configure(EntityTypeBuilder<DeploymentTargetMetadataInspection> builder)
        {
            builder.Property(x => x.DeploymentTargetMetadata).HasConversion<DeploymentTargetMetadataValueConverter>();
            // EF sends the row version in updates, so an update fails when another writer has
            // changed the row first.
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
