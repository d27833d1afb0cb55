/*
 * Immutable pair of a release's semantic version and release date, buildable from strings during
 * JSON deserialization.
 */
using System;
using System.Globalization;
using Octopus.Versioning.Semver;

namespace CalvaDor.Licensing
{
    public class OctopusRelease
    {
        /// <summary>
        /// Dates are parsed with invariant culture, and a string without an offset is read as UTC.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public OctopusRelease(string version, string released)
            : this(SemanticVersion.Parse(version, false),
                   DateTime.Parse(released, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal))
        {
        }

        public OctopusRelease(SemanticVersion version, DateTime released)
        {
            Version = version;
            Released = released;
        }

        public SemanticVersion Version { get; }

        public DateTime Released { get; }

        public override string ToString()
        {
            // "D" is the long date pattern of the current culture, so the text varies by locale.
            return $"{Version}: Released {Released:D}";
        }
    }
}
