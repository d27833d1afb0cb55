using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Variables.Special;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;
using Octopus.Versioning.Semver;
using Octostache;

namespace Octopus.Core.Model.Projects
{
    public class VersioningStrategy : IDeepCloneable<VersioningStrategy>
    {
        /// <summary>
        /// Optional; DeepClone keeps it null when absent and otherwise clones it.
        /// </summary>
        public DeploymentActionPackage? DonorPackage { get; set; }
        /// <summary>
        /// Copied by reference in DeepClone, which is fine because strings are immutable.
        /// </summary>
        public string Template { get; set; }

        public VersioningStrategy DeepClone()
        {
            return new VersioningStrategy
            {
                DonorPackage = DonorPackage?.DeepClone(),
                Template = Template
            };
        }
    }

    public static class VersioningStrategyExtensions
    {
        private static readonly ISemanticVersionUtils SemanticVersionUtils = new SemanticVersionUtils();
        /// <summary>
        /// The fallback used whenever there is no release or its version yields null, so the last
        /// values read 0 and the next values read 1.
        /// </summary>
        private static readonly IVersion ZeroVersion = new OctopusVersion(string.Empty, 0, 0, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty, "0.0.0.0");

        /// <summary>
        /// Resolves to last major, last minor and next patch. After a latest release of 1.4.7 this
        /// gives 1.4.8.
        /// </summary>
        public static readonly string DefaultVariable =
            $"{SpecialVariables.Version.LastMajor.EnclosedInVariableBraces}." +
            $"{SpecialVariables.Version.LastMinor.EnclosedInVariableBraces}." +
            $"{SpecialVariables.Version.NextPatch.EnclosedInVariableBraces}";

        /// <summary>
        /// Sets the global Last and Next variables first, then channel variables only if channels
        /// are given, then date and time. Later Set calls for the same name replace earlier ones.
        /// </summary>
        public static void ContributeVersionTemplateVariables(VariableDictionary dictionary,
            IReadOnlyCollection<Release> latestChannelReleases,
            IReadOnlyCollection<Channel> channels,
            ChannelId releaseChannelId)
        {
            // Takes the most recently assembled release across all the given releases, regardless
            // of channel.
            var latestVersion = latestChannelReleases
                .OrderByDescending(x => x.Assembled)
                .Select(x => x.Version)
                .FirstOrDefault();

            // A missing latest version skips parsing, and a parse that yields null falls through
            // to ZeroVersion below.
            var lastestParsedVersion = latestVersion != null ? VersionFactory.TryCreateOctopusVersion(latestVersion) : null;

            var version = lastestParsedVersion ?? ZeroVersion;

            dictionary.Set(SpecialVariables.Version.LastMajor, version.Major.ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.LastMinor, version.Minor.ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.LastPatch, version.Patch.ToString(CultureInfo.InvariantCulture));
            // Build values are taken from Patch, so LastBuild equals LastPatch and NextBuild
            // equals NextPatch.
            dictionary.Set(SpecialVariables.Version.LastBuild, version.Patch.ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.LastRevision, version.Revision.ToString(CultureInfo.InvariantCulture));
            // A prerelease tag becomes a dash-prefixed suffix, for example "-beta", and no tag
            // gives the empty string.
            dictionary.Set(SpecialVariables.Version.LastSuffix, !string.IsNullOrEmpty(version.Release) ? "-" + version.Release : "");
            // Each Next value increments one part on its own with no reset, so from 2.3.5 the
            // results are NextMajor 3, NextMinor 4 and NextPatch 6.
            dictionary.Set(SpecialVariables.Version.NextMajor, (version.Major + 1).ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.NextMinor, (version.Minor + 1).ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.NextPatch, (version.Patch + 1).ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.NextBuild, (version.Patch + 1).ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Version.NextRevision, (version.Revision + 1).ToString(CultureInfo.InvariantCulture));
            // Incrementing the prerelease tag is left to SemanticVersionUtils; without a tag the
            // suffix is empty.
            dictionary.Set(SpecialVariables.Version.NextSuffix, !string.IsNullOrEmpty(version.Release) ? "-" + SemanticVersionUtils.IncrementRelease(version.Release) : "");

            if (channels != null && channels.Any())
            {
                // Keys are channel ids, so duplicate ids make ToDictionary throw. Each channel
                // takes the first matching release in the collection's own order, not the newest
                // by Assembled, and falls back to ZeroVersion when that lookup yields null.
                var channelVersions = channels.ToDictionary(c => c.Id.ToChannelId(),
                    c => VersionFactory.TryCreateOctopusVersion(latestChannelReleases.FirstOrDefault(r => r.ChannelId == c.Id.ToChannelId())?.Version) ?? ZeroVersion);
                // For the release channel, that is this release's channel
                if (releaseChannelId != null)
                {
                    // The dictionary indexer throws if releaseChannelId is not among the given
                    // channels' ids, so callers must pass a channel from the same list.
                    var releaseChannelVersion = channelVersions[releaseChannelId];
                    // Using "Last" for this release, and "Next" for the next release in the given channel
                    dictionary.Set(SpecialVariables.Version.Channel.LastMajor, releaseChannelVersion.Major.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.LastMinor, releaseChannelVersion.Minor.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.LastPatch, releaseChannelVersion.Patch.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.LastBuild, releaseChannelVersion.Patch.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.LastRevision, releaseChannelVersion.Revision.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.LastSuffix, !string.IsNullOrEmpty(releaseChannelVersion.Release) ? "-" + releaseChannelVersion.Release : "");
                    dictionary.Set(SpecialVariables.Version.Channel.NextMajor, (releaseChannelVersion.Major + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.NextMinor, (releaseChannelVersion.Minor + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.NextPatch, (releaseChannelVersion.Patch + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.NextBuild, (releaseChannelVersion.Patch + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.NextRevision, (releaseChannelVersion.Revision + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.NextSuffix, !string.IsNullOrEmpty(releaseChannelVersion.Release) ? "-" + SemanticVersionUtils.IncrementRelease(releaseChannelVersion.Release) : "");
                }
                
                // Add variables for each channel
                foreach (var channel in channels)
                {
                    // Names built by CreateChannelIndexedVariable from the channel name, so
                    // templates can refer to any channel's versions, not only the release's own.
                    var channelVersion = channelVersions[channel.Id.ToChannelId()];
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastMajor, channel.Name), channelVersion.Major.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastMinor, channel.Name), channelVersion.Minor.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastPatch, channel.Name), channelVersion.Patch.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastBuild, channel.Name), channelVersion.Patch.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastRevision, channel.Name), channelVersion.Revision.ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.LastSuffix, channel.Name), !string.IsNullOrEmpty(channelVersion.Release) ? "-" + channelVersion.Release : "");
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextMajor, channel.Name), (channelVersion.Major + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextMinor, channel.Name), (channelVersion.Minor + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextPatch, channel.Name), (channelVersion.Patch + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextBuild, channel.Name), (channelVersion.Patch + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextRevision, channel.Name), (channelVersion.Revision + 1).ToString(CultureInfo.InvariantCulture));
                    dictionary.Set(SpecialVariables.Version.Channel.CreateChannelIndexedVariable(SpecialVariables.Version.Channel.NextSuffix, channel.Name), !string.IsNullOrEmpty(channelVersion.Release) ? "-" + SemanticVersionUtils.IncrementRelease(channelVersion.Release) : "");
                }
            }

            // Local server time, read once so every part comes from the same instant.
            var now = DateTime.Now;
            dictionary.Set(SpecialVariables.Date.DayOfYear, now.DayOfYear.ToString(CultureInfo.InvariantCulture));
            dictionary.Set(SpecialVariables.Date.Year, now.Year.ToString(CultureInfo.InvariantCulture));
            // Month, day, hour, minute and second are zero-padded to two digits, so 5 March gives
            // "03" and "05". Year and day of year are not padded, so day 5 gives "5".
            dictionary.Set(SpecialVariables.Date.Month, now.Month.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            dictionary.Set(SpecialVariables.Date.Day, now.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            dictionary.Set(SpecialVariables.Time.Hour, now.Hour.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            dictionary.Set(SpecialVariables.Time.Minute, now.Minute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
            dictionary.Set(SpecialVariables.Time.Second, now.Second.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));
        }
    }
}
