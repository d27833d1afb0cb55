/*
 * Stores one package version's build information in a space as a database row. The package id, the
 * version and the creation time each get their own column, while the build details live in a
 * single JSON column. The entity configuration sends that column through an injected JSON
 * converter and comparer, converts the version with a version converter and caps the column
 * lengths. The unique constraint allows only one row per space, package id and version. Deep
 * cloning of the JSON column goes through the cloner class, which builds new commit objects.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Versioning;

namespace Octopus.Core.Model.Packages
{
    [UniqueConstraint("BuildInformationPackageIdAndVersionUniquePerSpace", "A build with this package and version already exists in this space. Please choose a different package or version.",
        nameof(SpaceId), nameof(PackageId), nameof(Version))]
    [Table("BuildInformation")]
    public class BuildInformationPersistenceModel : IDocument, ICanChangeSpace
    {
        /// <summary>
        /// The EF configuration maps the private Json property through this name, because a lambda
        /// in another class cannot reach a non-public property.
        /// </summary>
        public const string JsonColumnName = "Json";
        /// <summary>
        /// Starts as a fresh column holding an empty OctopusBuildInformation, so the wrapper
        /// property can be read or set before anything is loaded.
        /// </summary>
        JsonColumn Json { get; set; } = new();

        public BuildInformationPersistenceModel(SpaceId spaceId, BuildInformationId id)
        {
            SpaceId = spaceId;
            Id = id.Value;
            // Only this constructor sets CreatedDate; the protected constructor leaves it unset.
            CreatedDate = DateTimeOffset.Now;
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing. Unlike the public constructor,
        /// it takes the id as a plain string rather than a BuildInformationId.
        /// </summary>
        [JsonConstructor]
        // ReSharper disable once UnusedMember.Local - This is used by persistence via reflection
        protected BuildInformationPersistenceModel(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        public string Id { get; set; }
        public SpaceId SpaceId { get; private set; }
        /// <summary>
        /// Joins the package id and version with a space, e.g. "MyApp 1.2.3". JsonIgnore keeps it
        /// out of serialized output.
        /// </summary>
        [JsonIgnore] public string Name => $"{PackageId} {Version}";
        public string PackageId { get; set; }
        public IVersion Version { get; set; }
        public DateTimeOffset CreatedDate { get; private set; }
        /// <summary>
        /// NotMapped because the value is stored inside the Json column; reads and writes go to
        /// whatever JsonColumn instance is current.
        /// </summary>
        [NotMapped]
        public OctopusBuildInformation OctopusBuildInformation
        {
            get => Json.OctopusBuildInformation;
            set => Json.OctopusBuildInformation = value;
        }
        
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public JsonColumn DeepClone() => new()
            {
                OctopusBuildInformation = OctopusBuildInformationCloner.DeepClone(OctopusBuildInformation)
            };
                        
            public OctopusBuildInformation OctopusBuildInformation { get; set; } = new();
        }
    }

    class OctopusBuildInformationCloner : IDeepCloner<OctopusBuildInformation>
    {
        /// <summary>
        /// Every member except Commits is assigned as it is. Commits is rebuilt as a new array with
        /// a new Commit for each entry, and a null Commits stays null.
        /// </summary>
        public static OctopusBuildInformation DeepClone(OctopusBuildInformation input) =>
            new()
            {
                BuildEnvironment = input.BuildEnvironment,
                BuildNumber = input.BuildNumber,
                BuildUrl = input.BuildUrl,
                Branch = input.Branch,
                VcsType = input.VcsType,
                VcsRoot = input.VcsRoot,
                VcsCommitNumber = input.VcsCommitNumber,
                Commits = input.Commits?.Select(DeepClone).ToArray()
            };
        
        public static Commit DeepClone(Commit input) =>
            new()
            {
                Id = input.Id,
                Comment = input.Comment
            };
    }
    
    // EF Core Only
    public class BuildInformationPersistenceModelEntityTypeConfiguration : IEntityTypeConfiguration<BuildInformationPersistenceModel>
    {
        private JsonValueConverter<BuildInformationPersistenceModel.JsonColumn> jsonValueConverter;
        private JsonValueComparer<BuildInformationPersistenceModel.JsonColumn> jsonValueComparer;
        
        public BuildInformationPersistenceModelEntityTypeConfiguration(JsonValueConverter<BuildInformationPersistenceModel.JsonColumn> jsonValueConverter, JsonValueComparer<BuildInformationPersistenceModel.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }
        
        public void Configure(EntityTypeBuilder<BuildInformationPersistenceModel> builder)
        {
            // PackageId is capped at 450 characters and Version at 350. Version is stored through
            // the version converter, and the comparer lets change tracking compare it.
            builder.Property(m => m.PackageId)
                .HasMaxLength(450);
            builder.Property(m => m.Version)
                .HasConversion(new VersionValueConverter(), new VersionValueComparer())
                .HasMaxLength(350);
            // Mapped by name because Json is private. The converter turns the whole JsonColumn
            // into one column value, and the comparer lets EF notice changes inside it.
            builder.Property(BuildInformationPersistenceModel.JsonColumnName)
                .HasConversion(jsonValueConverter, jsonValueComparer);
        }
    }
}
