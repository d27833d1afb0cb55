/*
 * Holds signing key settings as a configuration document: the expiry and revocation periods in
 * days and where the public key is hosted. The values live in a nested JsonData object.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Signing
{
    public partial class SigningKeyConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// The property is get-only and created once, so every property below reads and writes this
        /// same instance.
        /// </summary>
        JsonData Json { get; } = new();

        public SigningKeyConfiguration() : base("signing-key")
        {
        }

        /// <summary>
        /// NotMapped keeps EF Core from making columns for these wrapper properties; the values
        /// travel inside Json instead.
        /// </summary>
        [NotMapped]
        public int ExpireAfterDays
        {
            get { return Json.ExpireAfterDays; }
            set { Json.ExpireAfterDays = value; }
        }

        [NotMapped]
        public int RevokeAfterDays
        {
            get { return Json.RevokeAfterDays; }
            set { Json.RevokeAfterDays = value; }
        }

        [NotMapped]
        public PublicKeyHostingLocation PublicKeyHostingLocation
        {
            get { return Json.PublicKeyHostingLocation; }
            set { Json.PublicKeyHostingLocation = value; }
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData : IDeepCloneable<JsonData>, IEquatable<JsonData>
        {
            public PublicKeyHostingLocation PublicKeyHostingLocation { get; set; }
            /// <summary>
            /// Both periods default to 90 days, and the hosting location defaults to the enum's
            /// zero value.
            /// </summary>
            public int ExpireAfterDays { get; set; } = 90;
            public int RevokeAfterDays { get; set; } = 90;
        }
    }
}
