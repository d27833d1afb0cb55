/*
 * Keeps one configuration document, with id SingletonId, that holds an installation Guid and two
 * optional "maximum available" versions. The outer properties forward to a nested JsonColumn,
 * which is NotMapped at the outer level. JsonColumn gives a deep clone and an equality check that
 * compare versions through VersionEqualityComparer rather than by reference. The configuration
 * class passes a JSON converter and comparer for JsonColumn to the shared base.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace Octopus.Core.Model.Installation
{
    // Singleton table
    public partial class UpgradeAvailability : ConfigurationDocument
    {
        public static string SingletonId = "upgradeavailability";

        public UpgradeAvailability() : base(SingletonId)
        {
            // A new Guid is generated on every construction, so two UpgradeAvailability instances
            // built this way never share an InstallationId.
            InstallationId = Guid.NewGuid();
        }

        public string Name => "Upgrade Availability";

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public Guid InstallationId
        {
            get => Json.InstallationId;
            // With a private setter, only this class (in practice the constructor) can change the
            // id.
            private set => Json.InstallationId = value;
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IVersion? MaximumAvailableVersion
        {
            get => Json.MaximumAvailableVersion;
            set => Json.MaximumAvailableVersion = value;
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IVersion? MaximumAvailableVersionCoveredByLicense
        {
            get => Json.MaximumAvailableVersionCoveredByLicense;
            set => Json.MaximumAvailableVersionCoveredByLicense = value;
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Json already exists when the
        /// constructor writes InstallationId.
        /// </summary>
        private JsonColumn Json { get; set; } = new();

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonColumn : IDeepCloneable<JsonColumn>, IEquatable<JsonColumn>
        {
            /// <summary>
            /// This is a constant, and Equals and GetHashCode leave it out.
            /// </summary>
            public string Name => "Upgrade Availability";
            public Guid InstallationId { get; set; }
            [EqualityComparer<VersionEqualityComparer, IVersion>]
            public IVersion? MaximumAvailableVersion { get; set; }
            [EqualityComparer<VersionEqualityComparer, IVersion>]
            public IVersion? MaximumAvailableVersionCoveredByLicense { get; set; }

            public JsonColumn()
            {
            }

            /// <summary>
            /// Guid is a value type and is copied as is, while each non-null version is rebuilt
            /// through VersionDeepCloner. The clone therefore shares no version objects with the
            /// source, and null versions stay null.
            /// </summary>
            private JsonColumn(JsonColumn source)
            {
                InstallationId = source.InstallationId;
                MaximumAvailableVersion = source.MaximumAvailableVersion != null ? VersionDeepCloner.DeepClone(source.MaximumAvailableVersion) : null;
                MaximumAvailableVersionCoveredByLicense = source.MaximumAvailableVersionCoveredByLicense != null ? VersionDeepCloner.DeepClone(source.MaximumAvailableVersionCoveredByLicense) : null;
            }

            public JsonColumn DeepClone()
            {
                return new JsonColumn(this);
            }

            /// <summary>
            /// The checks go in order: null gives false, the same reference gives true, then the
            /// Guid is compared, then each version through VersionEqualityComparer, with the first
            /// mismatch returning false.
            /// </summary>
            public bool Equals(JsonColumn? other)
            {
                if (other == null) return false;
                if (ReferenceEquals(this, other)) return true;
                if (InstallationId != other.InstallationId) return false;
                if (!VersionEqualityComparer.Equals(MaximumAvailableVersion, other.MaximumAvailableVersion)) return false;
                if (!VersionEqualityComparer.Equals(MaximumAvailableVersionCoveredByLicense, other.MaximumAvailableVersionCoveredByLicense)) return false;
                return true;
            }

            public override bool Equals(object? obj) => Equals(obj as JsonColumn);
            /// <summary>
            /// Null versions add nothing to the hash, so two columns with the same Guid and both
            /// versions null hash alike. Non-null versions use the comparer's hash to stay in line
            /// with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                HashCode hashCode = new();
                hashCode.Add(InstallationId);
                var version = MaximumAvailableVersion;
                if (version is not null)
                {
                    hashCode.Add(VersionEqualityComparer.GetHashCode(version));
                }
                var versionCoveredByLicense = MaximumAvailableVersionCoveredByLicense;
                if (versionCoveredByLicense is not null)
                {
                    hashCode.Add(VersionEqualityComparer.GetHashCode(versionCoveredByLicense));
                }
                return hashCode.ToHashCode();
            }
        }
        
    }

    class UpgradeAvailabilityEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<UpgradeAvailability, UpgradeAvailability.JsonColumn>
    {
        public UpgradeAvailabilityEntityTypeConfiguration(JsonValueConverter<UpgradeAvailability.JsonColumn> converter, JsonValueComparer<UpgradeAvailability.JsonColumn> comparer) : base(converter, comparer)
        {
        }
    }
}
