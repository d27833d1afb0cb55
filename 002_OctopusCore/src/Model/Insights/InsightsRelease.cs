/*
 * Stores a release row in the Insights schema and orders releases by their parsed version. The
 * version string is parsed lazily: ParsedVersion creates a Lazy on first access, and ChangeVersion
 * replaces both the string and the Lazy so the cached parse never lags behind Version. Major,
 * Minor and Patch read from that parse. CompareTo, which the four comparison operators reach
 * through Comparer.Default, breaks version ties with the Assembled instant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.Insights
{
    [Table("Release", Schema = "Insights")]
    [SkipAutomaticAuditing]
    [DebuggerDisplay("{Version} ({ChannelId})")]
    public class InsightsRelease : IId<ReleaseId>, ICanBePersisted, IComparable<InsightsRelease>
    {
        /// <summary>
        /// Cached parse of Version. It stays null until ParsedVersion or ChangeVersion creates it.
        /// </summary>
        private Lazy<OctopusVersion>? parsedVersion;

        [JsonConstructor]
        public InsightsRelease()
        {
        }

        public InsightsRelease(ReleaseId id, SpaceId spaceId, ProjectId projectId, ChannelId channelId, Instant assembled, string version)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            ChannelId = channelId;
            Assembled = assembled;
            Version = version;
        }

        public ReleaseId Id { get; private set; }

        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; private set; }
        public ChannelId ChannelId { get; set; }
        public Instant Assembled { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        ///     This method is used to update the version of the release
        ///     This is used as a performance optimization for the insights data sync.
        ///     We don't want to re-process the version each time we check if the release has changed
        /// </summary>
        public void ChangeVersion(string version)
        {
            Version = version;
            // Replacing the Lazy rather than just clearing it defers parsing of the new string
            // until ParsedVersion is next read.
            parsedVersion = GetLazyOctopusVersionFor(version);
        }

        [JsonIgnore]
        [NotMapped]
        public OctopusVersion ParsedVersion
        {
            get
            {
                // Created on demand because the JSON constructor leaves the field null. The parse
                // itself runs on the first .Value read.
                if (parsedVersion == null) parsedVersion = GetLazyOctopusVersionFor(Version);
                return parsedVersion.Value;
            }
        }

        //Below maps the semantic version members for the API
        public int Major
        {
            get => ParsedVersion.Major;
            // The empty private setters give these computed properties a setter that stores
            // nothing, so assigning them has no effect.
            private set { }
        }

        public int Minor
        {
            get => ParsedVersion.Minor;
            private set { }
        }

        public int Patch
        {
            get => ParsedVersion.Patch;
            private set { }
        }

        private static Lazy<OctopusVersion> GetLazyOctopusVersionFor(string version)
        {
            // Parsing happens inside the factory, so a version string that fails to parse surfaces
            // only when Value is first read.
            return new Lazy<OctopusVersion>(() => new OctopusVersionParser().Parse(version));
        }

        #region Equality

        public int CompareTo(InsightsRelease? other)
        {
            if (ReferenceEquals(this, other))
                return 0;

            // A non-null release sorts after null.
            if (other == null)
                return 1;

            var order = ParsedVersion.CompareTo(other.ParsedVersion);
            // Equal versions fall back to assembly time, so two releases at 1.2.0 order by
            // whichever Assembled instant is earlier.
            return order == 0 ? Assembled.CompareTo(other.Assembled) : order;
        }

        public static bool operator <(InsightsRelease? left, InsightsRelease? right)
        {
            // Comparer.Default deals with null operands before calling CompareTo, so null <
            // release is true and null < null is false.
            return Comparer<InsightsRelease>.Default.Compare(left, right) < 0;
        }

        public static bool operator >(InsightsRelease? left, InsightsRelease? right)
        {
            return Comparer<InsightsRelease>.Default.Compare(left, right) > 0;
        }

        public static bool operator <=(InsightsRelease? left, InsightsRelease? right)
        {
            return Comparer<InsightsRelease>.Default.Compare(left, right) <= 0;
        }

        public static bool operator >=(InsightsRelease? left, InsightsRelease? right)
        {
            return Comparer<InsightsRelease>.Default.Compare(left, right) >= 0;
        }

        #endregion
    }
}
