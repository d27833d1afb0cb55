/*
 * Maps one built-in feed package version to its table row and tells the database mapper how to
 * load and store it. The Version setter keeps the split version columns in step with the IVersion.
 * The descriptive details sit in a nested JsonColumn object, reached through unmapped pass-through
 * properties. The entity configuration reads and writes Version through its backing field, and
 * converts the private Json property with the injected converter and comparer.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Packages;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning;

namespace Octopus.Core.Model.NuGet
{
    /// <summary>
    /// A package version held in the built-in feed, one row of the NuGetPackage table. The version
    /// is also stored split into its parts, so queries can narrow by them; the package's details
    /// live in the Json column.
    /// </summary>
    [Table("NuGetPackage")]
    public class IndexedPackage : IDocument, ICanChangeSpace, IPackage
    {
        /// <summary>
        /// Names the private Json property for the entity configuration, which cannot refer to a
        /// private member through a lambda.
        /// </summary>
        public const string JsonColumnName = "Json";

        /// <summary>
        /// Holds the IVersion that Version returns; the split columns are derived copies of it.
        /// </summary>
        IVersion version = null!;

        public IndexedPackage(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Private setters let the mapper assign these on load, while callers change the space only
        /// through ChangeSpaceId.
        /// </summary>
        public string Id { get; private set; }
        public SpaceId SpaceId { get; private set; }

        /// <summary>The package id and version, e.g. "MyApp 1.2.3"; not stored.</summary>
        [JsonIgnore] public string Name => $"{PackageId} {Version}";

        public string PackageId { get; set; } = null!;

        /// <summary>
        /// Setting the version also sets the split columns; loading from the store fills the field
        /// and the columns separately.
        /// </summary>
        public IVersion Version
        {
            get => version;
            set
            {
                version = value;
                VersionMajor = value.Major;
                VersionMinor = value.Minor;
                // The Build column takes the patch number, so for version 1.2.3 it holds 3.
                VersionBuild = value.Patch;
                VersionRevision = value.Revision;
                VersionSpecial = value.Release;
            }
        }

        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int VersionBuild { get; private set; }
        public int VersionRevision { get; private set; }

        /// <summary>The pre-release labels, empty for a release version.</summary>
        public string VersionSpecial { get; private set; } = "";

        /// <summary>
        /// These pass straight through to the Json object, so each change lands in the single Json
        /// column rather than in a column of its own.
        /// </summary>
        [NotMapped] public string? Description { get => Json.Description; set => Json.Description = value; }
        [NotMapped] public string? ReleaseNotes { get => Json.ReleaseNotes; set => Json.ReleaseNotes = value; }
        [NotMapped] public DateTimeOffset? Published { get => Json.Published; set => Json.Published = value; }
        [NotMapped] public string Hash { get => Json.Hash; set => Json.Hash = value; }
        [NotMapped] public string? Title { get => Json.Title; set => Json.Title = value; }
        [NotMapped] public string? Summary { get => Json.Summary; set => Json.Summary = value; }
        [NotMapped] public long Size { get => Json.Size; set => Json.Size = value; }
        [NotMapped] public string FileExtension { get => Json.FileExtension; set => Json.FileExtension = value; }

        JsonColumn Json { get; set; } = new();

        /// <summary>
        /// These IPackage members answer from stored values: release status comes from the version,
        /// and size and hash are returned as recorded, not computed from the file.
        /// </summary>
        public bool IsReleaseVersion() => !Version.IsPrerelease;
        public long GetSize() => Size;
        public string CalculateHash() => Hash;

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string? Description { get; set; }
            public string? ReleaseNotes { get; set; }
            public DateTimeOffset? Published { get; set; }
            public string Hash { get; set; } = null!;
            public string? Title { get; set; }
            public string? Summary { get; set; }
            public long Size { get; set; }
            public string FileExtension { get; set; } = null!;

            /// <summary>
            /// A shallow copy is enough because every field is a string, a number or a nullable
            /// DateTimeOffset, none of them mutable.
            /// </summary>
            public JsonColumn DeepClone() => (JsonColumn)MemberwiseClone();
        }
    }

    public class IndexedPackageEntityTypeConfiguration : IEntityTypeConfiguration<IndexedPackage>
    {
        readonly JsonValueConverter<IndexedPackage.JsonColumn> jsonValueConverter;
        readonly JsonValueComparer<IndexedPackage.JsonColumn> jsonValueComparer;

        public IndexedPackageEntityTypeConfiguration(JsonValueConverter<IndexedPackage.JsonColumn> jsonValueConverter, JsonValueComparer<IndexedPackage.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<IndexedPackage> builder)
        {
            // The field is named by string, so it must match the field declared on IndexedPackage.
            builder.Property(p => p.Version).HasField("version");
            // The converter turns the JsonColumn into its stored form, and the comparer lets
            // change tracking notice edits made to its fields.
            builder.Property(IndexedPackage.JsonColumnName)
                .HasConversion(jsonValueConverter, jsonValueComparer);
        }
    }
}
