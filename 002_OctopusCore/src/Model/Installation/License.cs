/*
 * Holds the license key text as a single configuration document whose id is always CurrentId
 * ("license"). The text lives in a nested JsonData object, and LicenseText is NotMapped, so it is
 * stored only through that object. ChangeLicense and the LicenseKey constructor both copy
 * RawLicenseKeyText into it.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.Model.Installation
{
    /// <summary>
    /// Octopus License in the form of a singleton
    /// </summary>
    [SkipAutomaticAuditing]
    public class License : ConfigurationDocument
    {
        /// <summary>
        /// Private constructor for EF model generation
        /// </summary>
        private License(Microsoft.EntityFrameworkCore.Metadata.IEntityType _) : base(CurrentId)
        {
        }

        /// <summary>
        /// Newtonsoft.Json binds the licenseText argument here on deserialization. This overload
        /// and the LicenseKey one both end up setting the text through the JsonData object.
        /// </summary>
        [JsonConstructor]
        public License(string licenseText) : base(CurrentId)
        {
            LicenseText = licenseText;
        }


        public License(LicenseKey licenseKey)
            : this(licenseKey.RawLicenseKeyText)
        {
        }

        /// <summary>
        /// This is initialized inline, so LicenseText can be read or written right after any
        /// constructor runs. Until a value is set, JsonData.LicenseText is still null despite the
        /// null! annotation.
        /// </summary>
        private JsonData Json { get; } = new();

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string LicenseText
        {
            get => Json.LicenseText;
            set => Json.LicenseText = value;
        }

        [JsonIgnore]
        public string Name => "License";

        public void ChangeLicense(LicenseKey licenseKey)
        {
            LicenseText = licenseKey.RawLicenseKeyText;
        }

        /// <summary>
        /// This is a static readonly field, so it is set before any instance constructor passes it
        /// to base.
        /// </summary>
        public static readonly string CurrentId = "license";


        public sealed class JsonData : IDeepCloneable<JsonData>
        {
            public string LicenseText { get; set; } = null!;

            /// <summary>
            /// Copying the string reference is enough for a deep clone because strings are
            /// immutable.
            /// </summary>
            public JsonData DeepClone() =>
                new JsonData
                {
                    LicenseText = LicenseText
                };
        }
    }
}
