/*
 * Defines the abstract base for every package feed, mapped to the Feed table, and the EF Core
 * configuration that chooses the concrete feed class from the FeedType discriminator. The
 * constructors and the Change* methods keep the name and slug validated. GetCredentials turns the
 * stored username and password into network credentials, and the IsMatch overloads compare an id
 * or a name without regard to case. Static fields hold the id, slug and name of the two built-in
 * feeds.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Extensions;
using Octopus.Data.Model;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Packages;
using Octopus.Core.Validation;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Net = System.Net;
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Docker;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Npm;
using Octopus.Core.Model.Oci;
using Octopus.Core.Model.S3;
using Octopus.Core.Model.GcsStorage;

namespace Octopus.Core.Model.Feeds
{
    /// <summary>
    /// Names must be unique within a space, and so must slugs; a clash produces the message given
    /// in each constraint.
    /// </summary>
    [Table("Feed")]
    [UniqueConstraint("FeedUniqueNamePerSpace", "A feed with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("FeedSlugUnique", "A feed with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(Slug))]
    public abstract class Feed : Aggregate, IFeed, ICanBeFullTableCached, IMayHaveSpace
    {
        public const string Prefix = "feeds-";

        public static readonly FeedId BuiltIn = "feeds-builtin".ToFeedId();
        public static readonly string BuiltInBySlug = "calvador-built-in";
        public static readonly FeedName BuiltInByName = "CalvaDor (built-in)".ToFeedName();

        public static readonly FeedId BuiltInReleases = "feeds-builtin-releases".ToFeedId();
        public static readonly string BuiltInReleasesBySlug = "calvador-releases-built-in";
        public static readonly FeedName BuiltInReleasesByName = "CalvaDor Releases (built-in)".ToFeedName();

        /// <summary>
        /// Sets only the type; Id, Name, Slug and SpaceId are filled in afterwards by the
        /// deserializer or EF Core, which is why they are initialized with null!.
        /// </summary>
        [JsonConstructor]
        protected Feed(FeedType feedType) => FeedType = feedType;

        protected Feed(FeedType feedType, SpaceId spaceId, FeedId id, string name, string slug)
        {
            FeedType = feedType;
            SpaceId = spaceId;
            Id = id.Value;

            // The name and slug go through the same checks as later renames; Slug is still null
            // here, so the early return in ChangeSlug cannot skip validation.
            ChangeName(name);
            ChangeSlug(slug);
        }

        public string Id { get; protected set; } = null!;

        public string Name { get; protected set; } = null!;

        [NotMapped]
        public virtual string? Username { get; protected set; }

        public string Slug { get; protected set; } = null!;

        public SpaceId SpaceId { get; protected set; } = null!;

        [NotMapped]
        public virtual SensitiveString? Password { get; protected set; }

        public virtual FeedType FeedType { get; protected set; }

        [JsonIgnore]
        public virtual PackageAcquisitionLocation[] PackageAcquisitionLocationOptions => [PackageAcquisitionLocation.Server, PackageAcquisitionLocation.ExecutionTarget];

        public virtual string GetDescription()
        {
            return $"{FeedType} feed '{Name}'";
        }

        public virtual Net.ICredentials GetCredentials()
        {
            // A whitespace-only username counts as none and falls back to the process's default
            // credentials; with a username but no password, the credential carries a null
            // password.
            if (!string.IsNullOrWhiteSpace(Username))
            {
                return new Net.NetworkCredential(Username, Password?.Value);
            }
            return Net.CredentialCache.DefaultNetworkCredentials;
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void ChangeName(string name)
        {
            Ensure.IsNotNullOrEmpty(name, "Name");
            // The limit is 50 minus the 6-character prefix, so a name can have at most 44
            // characters.
            Ensure.LengthIsNotGreaterThan(name, 50 - Prefix.Length, "Name");
            Ensure.IsAValidPathSegment(name, "Name");

            Name = name;
        }

        public void ChangeSlug(string slug)
        {
            // An unchanged slug returns before validation, so re-setting the existing slug never
            // re-checks it.
            if (Slug == slug) return;

            Ensure.SlugIsValid(slug);

            Slug = slug;
        }

        public void ChangeFeedType(FeedType feedType)
        {
            FeedType = feedType;
        }

        public void ChangeUsername(string username)
        {
            Username = username;
        }

        public void ChangePassword(SensitiveString password)
        {
            Password = password;
        }

        public bool IsMatch(FeedId feedId)
        {
            if (feedId is null)
                throw new ArgumentNullException(nameof(feedId));

            return feedId.Value.EqualsIgnoreCase(Id);
        }

        public bool IsMatch(FeedName feedName)
        {
            if (feedName is null)
                throw new ArgumentNullException(nameof(feedName));

            return feedName.Value.EqualsIgnoreCase(Name);
        }

        public bool IsMatch(FeedIdOrName feedIdOrName)
        {
            if (feedIdOrName == null)
                throw new ArgumentNullException(nameof(feedIdOrName));

            // The value is compared with the Id first and then with the Name, both ignoring case,
            // so input that equals either one matches.
            if (feedIdOrName.Value.EqualsIgnoreCase(Id)) return true;

            if (feedIdOrName.Value.EqualsIgnoreCase(Name)) return true;

            return false;
        }
    }

    public class FeedEntityTypeConfiguration : IEntityTypeConfiguration<Feed>
    {
        public void Configure(EntityTypeBuilder<Feed> builder)
        {
            // Each concrete feed class is registered under its FeedType value, and a row is
            // materialized as the class registered for the value it holds.
            builder.HasDiscriminator(f => f.FeedType)
                .HasValue<BuiltInFeed>(FeedType.BuiltIn)
                .HasValue<OctopusProjectFeed>(FeedType.OctopusProject)
                .HasValue<DockerFeed>(FeedType.Docker)
                .HasValue<AzureContainerRegistryFeed>(FeedType.AzureContainerRegistry)
                .HasValue<GoogleContainerRegistryFeed>(FeedType.GoogleContainerRegistry)
                .HasValue<ArtifactoryGenericFeed>(FeedType.ArtifactoryGeneric)
                .HasValue<AwsElasticContainerRegistryFeed>(FeedType.AwsElasticContainerRegistry)
                .HasValue<GitHubFeed>(FeedType.GitHub)
                .HasValue<HelmFeed>(FeedType.Helm)
                .HasValue<MavenFeed>(FeedType.Maven)
                .HasValue<NpmFeed>(FeedType.Npm)
                .HasValue<NuGetFeed>(FeedType.NuGet)
                .HasValue<OciRegistryFeed>(FeedType.OciRegistry)
                .HasValue<S3Feed>(FeedType.S3)
                .HasValue<GcsStorageFeed>(FeedType.GcsStorage);

            // DataVersion is a row version, so saving fails with a concurrency conflict if the row
            // changed after it was loaded.
            builder.Property<byte[]>(f => f.DataVersion).IsRowVersion();
        }
    }
}
