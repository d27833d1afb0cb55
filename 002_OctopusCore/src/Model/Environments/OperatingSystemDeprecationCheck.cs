/*
 * Turns an operating system name and version string into an optional deprecation warning. The
 * first rule whose regex matches the name is chosen. The parsed version is then classified against
 * that rule's two thresholds, and text is produced only for the two deprecation states. A blank
 * input, an unmatched name or an unparsable version each yield null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Octopus.Core.Model.Environments
{
    public static class OperatingSystemDeprecationCheck
    {
        /// <summary>
        /// Rules are tried in list order and the first match wins. The regex is unanchored, so a
        /// name such as "Microsoft Windows Server" also matches.
        /// </summary>
        private static readonly List<DeprecatedPlatformVersionRule> DeprecatedPlatformVersionRules = new()
        {
            new(new("Windows"), EarliestNonDeprecatedVersion: new(6, 0), EarliestSupportedVersion: new(6, 2))
        };

        public static string? GetDeprecationWarning(string osName, string osVersion)
        {
            if (string.IsNullOrEmpty(osName) || string.IsNullOrEmpty(osVersion))
                return default;

            return DeprecationMessage(VersionBasedCompatibilityState(GetPlatformDeprecationVersions(osName), osVersion), osName);
        }

        static string? DeprecationMessage(OperatingSystemDeprecationState deprecationState, string osName)
        {
            if (deprecationState is OperatingSystemDeprecationState.Unknown or OperatingSystemDeprecationState.Supported)
                return default;

            // Only the two deprecation states reach this point, so the default arm handles
            // PendingDeprecation.
            var deprecatedState = deprecationState switch
            {
                OperatingSystemDeprecationState.ActiveDeprecation => "is",
                _                                                 => "will shortly be"
            };
            return $"This target appears to be running an operating system, \"{osName}\", which {deprecatedState} deprecated.\n" +
                   $"See https://links.example/PlatformDeprecations for more details.";
        }

        static DeprecatedPlatformVersionRule? GetPlatformDeprecationVersions(string osName)
        {
            return DeprecatedPlatformVersionRules.FirstOrDefault(d => d.NameMatch.IsMatch(osName));
        }

        static OperatingSystemDeprecationState VersionBasedCompatibilityState(DeprecatedPlatformVersionRule? config, string rawVersion)
        {
            // System.Version.TryParse needs at least major.minor, so a bare "10" gives Unknown.
            // Under the Windows rule, 5.1 is ActiveDeprecation, 6.1 is PendingDeprecation, and 6.2
            // or 10.0 is Supported.
            if (config == default || !System.Version.TryParse(rawVersion, out var version))
                return OperatingSystemDeprecationState.Unknown;

            if (version < config.EarliestNonDeprecatedVersion)
                return OperatingSystemDeprecationState.ActiveDeprecation;

            if (version < config.EarliestSupportedVersion)
                return OperatingSystemDeprecationState.PendingDeprecation;

            return OperatingSystemDeprecationState.Supported;
        }

        enum OperatingSystemDeprecationState
        {
            Unknown,
            PendingDeprecation,
            ActiveDeprecation,
            Supported
        }

        record DeprecatedPlatformVersionRule(Regex NameMatch, System.Version EarliestNonDeprecatedVersion, System.Version EarliestSupportedVersion);
    }
}
