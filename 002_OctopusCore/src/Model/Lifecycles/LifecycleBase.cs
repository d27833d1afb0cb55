/*
 * Holds the id, name, slug and space shared by every lifecycle kind, with abstract description and
 * retention properties that each subclass backs with its own storage. The protected constructor
 * sets default retention policies; the public one chains to it, then assigns the identity and
 * validates the slug. The EF configurations map every kind into one "Lifecycle" table, told apart
 * by the Type discriminator. Each subclass maps its own JsonColumn type to a column named "Json"
 * through an injected converter and comparer.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Lifecycles
{
    [Table("Lifecycle")]
    public abstract class LifecycleBase : ICanChangeSlug, IHaveSlug, INamed, IDocument, ICanChangeSpace, ICanBeFullTableCached
    {
        [JsonConstructor]
        protected LifecycleBase()
        {
            // These go through the abstract setters; in Lifecycle they write into its JsonColumn.
            ReleaseRetentionPolicy = ReleaseRetentionPolicy.KeepForever();
            TentacleRetentionPolicy = TentacleRetentionPolicy.Default();
        }

        protected LifecycleBase(SpaceId spaceId, LifecycleId id, string name, string slug) : this()
        {
            SpaceId = spaceId;
            Id = id.Value;
            Name = name;
            // Uses the same validation as later slug changes, and satisfies MemberNotNull for
            // Slug.
            ChangeSlug(slug);
        }

        public abstract LifecycleType Type { get; protected set; }

        [NotMapped]
        public abstract string? Description { get; set; }

        [NotMapped]
        public abstract ReleaseRetentionPolicy ReleaseRetentionPolicy { get; set; }

        [NotMapped]
        public abstract TentacleRetentionPolicy TentacleRetentionPolicy { get; set; }

        [ExcludeFromAuditDiff]
        public byte[]? DataVersion { get; private set; }

        public string Id { get; private set; }

        public string Name { get; set; } = null!;

        public string Slug { get; private set; }

        public SpaceId SpaceId { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [MemberNotNull(nameof(Slug))]
        public void ChangeSlug(string? slug)
        {
            Ensure.IsNotNullOrEmpty(slug, nameof(Slug));
            if (Slug == slug)
                return; // No point doing any extra checking if no change, for example, when sanitization is skipped.

            Ensure.SlugIsValid(slug);
            Slug = slug;
        }

        /// <summary>
        /// Compares idOrName.Value with Id first and then with Name, both through EqualsIgnoreCase;
        /// a null argument never matches.
        /// </summary>
        public bool IsMatch(LifecycleIdOrName? idOrName)
        {
            if (idOrName == null)
                return false;

            if (idOrName.Value.EqualsIgnoreCase(Id))
                return true;

            if (idOrName.Value.EqualsIgnoreCase(Name))
                return true;

            return false;
        }
    }

    public class LifecycleBaseEntityTypeConfiguration : IEntityTypeConfiguration<LifecycleBase>
    {
        public void Configure(EntityTypeBuilder<LifecycleBase> builder)
        {
            // The composite index here is the SpaceId+Slug unique constraint declared on
            // Lifecycle.
            builder.Property(s => s.Slug).HasMaxLength(210); // MariaDB only supports indexes up to max 255 chars, so need to limit so the composite index will fit

            builder
                .Property(s => s.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);

            // The Type value stored in each row chooses whether EF materializes Lifecycle or
            // EphemeralEnvironmentLifecycle.
            builder
                .HasDiscriminator(d => d.Type)
                .HasValue<Lifecycle>(LifecycleType.Progression)
                .HasValue<EphemeralEnvironmentLifecycle>(LifecycleType.EphemeralEnvironment);
        }
    }
    
    
    public class LifecycleEntityTypeConfiguration : IEntityTypeConfiguration<Lifecycle>
    {
        private readonly JsonValueConverter<Lifecycle.JsonColumn> converter;
        private readonly JsonValueComparer<Lifecycle.JsonColumn> jsonValueComparer;

        public LifecycleEntityTypeConfiguration(JsonValueConverter<Lifecycle.JsonColumn> converter, JsonValueComparer<Lifecycle.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Lifecycle> builder)
        {
            builder.HasBaseType<LifecycleBase>();
            
            // Json is private, so it is mapped by name. The converter turns it into column text,
            // and the comparer lets change tracking see edits made inside the object.
            builder
                .Property("Json")
                .HasColumnName("Json")
                .HasConversion(converter, jsonValueComparer);
        }
    }
    
    /// <summary>
    /// Same pattern as Lifecycle's configuration; in the shared table both subclasses write their
    /// own JSON shape to the one "Json" column.
    /// </summary>
    public class EphemeralEnvironmentLifecycleEntityTypeConfiguration : IEntityTypeConfiguration<EphemeralEnvironmentLifecycle>
    {
        private readonly JsonValueConverter<EphemeralEnvironmentLifecycle.JsonColumn> converter;
        private readonly JsonValueComparer<EphemeralEnvironmentLifecycle.JsonColumn> jsonValueComparer;

        public EphemeralEnvironmentLifecycleEntityTypeConfiguration(JsonValueConverter<EphemeralEnvironmentLifecycle.JsonColumn> converter, JsonValueComparer<EphemeralEnvironmentLifecycle.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<EphemeralEnvironmentLifecycle> builder)
        {
            builder.HasBaseType<LifecycleBase>();
            
            builder
                .Property("Json")
                .HasColumnName("Json")
                .HasConversion(converter, jsonValueComparer);
        }
    }
}
