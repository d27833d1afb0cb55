/*
 * Adds command-line options to the general export command so that only chosen project groups and
 * projects, and a chosen set of their releases, are exported, with switches that leave out
 * history, deployments, tenants, certificates or machines. Each option callback only records its
 * value in a field. BuildExporterConfiguration later reads those fields and packs them into a
 * PartialExporterConfiguration. ParseReleaseExpression turns the release text into a range kind
 * with lower and upper version boundaries, and throws ControlledFailureException when the input
 * contradicts the history switch or cannot be read as a version.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Initialization;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.ExportProcess;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Versioning;
using Octopus.Versioning.Semver;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Migrator.Cli.Commands
{
    public class PartialExportCommand : ExportCommand
    {
        static readonly string WildcardReleaseExpression = "*";
        /// <summary>
        /// Removes every run of whitespace and every run of '&gt;' characters, so "2.5.0 -&gt;
        /// 3.1.0" becomes "2.5.0-3.1.0" before it is split on '-'.
        /// </summary>
        static readonly Regex ReleaseExpressionCleaner = new Regex("\\s+|>+", RegexOptions.Compiled);
        string releaseExpression;
        /// <summary>
        /// Each repeated --projectGroup adds another entry, and duplicates are kept as given.
        /// </summary>
        readonly List<string> projectGroupNames = new List<string>();
        readonly List<string> projectNames = new List<string>();
        /// <summary>
        /// These switches start false and are only ever set to true, whatever text follows the
        /// switch.
        /// </summary>
        bool ignoreHistory;
        bool ignoreCertificates;
        bool ignoreMachines;
        bool ignoreDeployments;
        bool ignoreTenants;

        public PartialExportCommand(
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            Lazy<IOctopusPaths> octopusPaths,
            IApplicationInstanceSelector instanceSelector,
            IClock clock,
            IRelationalStorageSerializationConvertersRegistry convertersRegistry,
            Lazy<IRawEventStore> eventStore,
            ILogger logger,
            ISystemLog systemLog,
            ILogFileOnlyLogger logFileOnlyLogger,
            IStepPackageInitializer stepPackageInitializer,
            Lazy<MigratorAmplitudeAnalyticsService> analyticsService) :
            base(
                storeInitializer,
                storageEngine,
                attachmentStore,
                octopusFileSystem,
                octopusPaths,
                instanceSelector,
                clock,
                convertersRegistry,
                eventStore,
                logger,
                systemLog,
                logFileOnlyLogger,
                stepPackageInitializer,
                analyticsService)
        {
            // The trailing '=' marks these options as taking a value, and every occurrence runs
            // the callback, which is how several groups or projects pile up in the lists.
            Options.Add(
                "projectGroup=",
                "The name of a project group you want to export including all its projects. Specify this argument multiple times to add multiple project groups.",
                v => projectGroupNames.Add(v));

            Options.Add(
                "project=",
                "The name of a project you want to export. Specify this argument multiple times to add multiple projects.",
                v => projectNames.Add(v));

            // A plain assignment, so if the option is given more than once, the last value is the
            // one that is kept.
            Options.Add(
                "releaseVersion=",
                "[Optional] An expression for the releases you want to export. This can be a specific version like --releaseVersion=2.5.0, or a version range like --releaseVersion=2.5.0-3.1.0, or --releaseVersion=* to export all releases. Where possible semantic version comparison is used, and any matching releases will be exported. Leaving this argument empty is the equivalent to all releases.",
                u => releaseExpression = u);

            Options.Add(
                "ignore-history",
                "[Optional] Excludes all historical documents like releases, deployments, deployment related tasks, and auto-deploy history. Use this switch if you want to export the current state of a project without its history.",
                v => ignoreHistory = true);

            Options.Add(
                "ignore-deployments",
                "[Optional] Excludes deployments, deployment related tasks, and auto-deploy history. Releases are still exported. Use --ignore-history to exclude all historical documents.",
                v => ignoreDeployments = true);

            Options.Add(
                "ignore-tenants",
                "[Optional] Excludes tenants from partial export.",
                v => ignoreTenants = true);

            Options.Add(
                "ignore-certificates",
                "[Optional] Excludes certificates from partial export.",
                v => ignoreCertificates = true);

            Options.Add(
                "ignore-machines",
                "[Optional] Excludes deployment targets and workers from partial export.",
                v => ignoreMachines = true);
        }

        protected override ExporterConfiguration BuildExporterConfiguration(StoredMasterKeyEncryption encryption, JsonSerializerSettings jsonSettings)
        {
            // Parsing happens here rather than in the option callback, so the conflict with
            // --ignore-history can be checked once both values are known. The raw expression is
            // still passed on beside the parsed range.
            var (releaseRangeKind, lowerBoundary, upperBoundary) = ParseReleaseExpression(ignoreHistory, releaseExpression);
            return new PartialExporterConfiguration(
                directory,
                encryption,
                jsonSettings,
                projectGroupNames,
                projectNames,
                releaseExpression,
                releaseRangeKind,
                lowerBoundary,
                upperBoundary,
                ignoreHistory,
                ignoreDeployments,
                ignoreTenants,
                ignoreCertificates,
                ignoreMachines,
                includeTaskLogs,
                cleanDirectory,
                inlineScriptHandling);
        }

        internal static (PartialExporterConfiguration.ReleaseRangeKind releaseRangeKind, IVersion lowerBoundary, IVersion upperBoundary) ParseReleaseExpression(bool ignoreHistory, string releaseExpression)
        {
            // A non-blank release expression together with --ignore-history is rejected rather
            // than letting one of them win.
            if (ignoreHistory && !string.IsNullOrWhiteSpace(releaseExpression))
                throw new ControlledFailureException("It doesn't make sense to ignore history and export certain releases. Please use either the --ignoreHistory switch, or the --releaseVersion= argument, but not both.");

            if (ignoreHistory)
                return (PartialExporterConfiguration.ReleaseRangeKind.IgnoreReleases, null, null);

            // A blank or "*" expression gives the All kind, with boundaries from 0.0.0 up to
            // int.MaxValue in all three parts, so every ordinary version lies inside them.
            if (string.IsNullOrWhiteSpace(releaseExpression) || releaseExpression == WildcardReleaseExpression)
                return (PartialExporterConfiguration.ReleaseRangeKind.All, new SemanticVersion(0, 0, 0), new SemanticVersion(int.MaxValue,int.MaxValue,int.MaxValue));

            var cleanedUpReleaseExpression = ReleaseExpressionCleaner.Replace(releaseExpression, string.Empty);
            // Only a split into exactly two parts is tried as a range. Something like
            // "1.0.0-beta-2.0.0" gives three parts and falls through to the single-version parse
            // below.
            var parts = cleanedUpReleaseExpression.Split('-');
            if (parts.Length == 2)
            {
                var startVersion = VersionFactory.TryCreateOctopusVersion(parts[0]);
                var endVersion = VersionFactory.TryCreateOctopusVersion(parts[1]);
                // If either side is a version whose text starts with its own pre-release label,
                // the pair is not used as a range. The whole cleaned string is then tried as one
                // version, so "1.0.0-beta" can be read as one version if "beta" parses that way.
                if (startVersion != null && endVersion != null && !VersionIsPrereleaseOnly(startVersion) && !VersionIsPrereleaseOnly(endVersion))
                {
                    // For "2.5.0-3.1.0" the comparison is negative, which gives
                    // BetweenAndIncluding. "2.5.0-2.5.0" compares equal and gives ExactMatch with
                    // both boundaries at 2.5.0.
                    var compare = startVersion.CompareTo(endVersion);
                    if (compare > 0)
                        throw new ControlledFailureException("The minimum version is higher than the maximum version. Please check the version range and try again.");
                    if (compare != 0)
                        return (PartialExporterConfiguration.ReleaseRangeKind.BetweenAndIncluding, startVersion, endVersion);
                    return (PartialExporterConfiguration.ReleaseRangeKind.ExactMatch, startVersion, endVersion);
                }
            }

            // A lone version such as "2.5.0" becomes an ExactMatch whose lower and upper
            // boundaries are the same object.
            var version = VersionFactory.TryCreateOctopusVersion(cleanedUpReleaseExpression);
            if (version != null)
                return (PartialExporterConfiguration.ReleaseRangeKind.ExactMatch, version, version);

            // The message quotes the expression as the user typed it, not the cleaned form.
            throw new ControlledFailureException($"The release expression '{releaseExpression}' does not look right. Please use the --help argument to see how to choose releases to export.");
        }

        /// <summary>
        /// Reports whether a parsed version consists of nothing but a pre-release label, judged by
        /// its original text starting with its Release value, for example text "beta" with Release
        /// "beta".
        /// </summary>
        static bool VersionIsPrereleaseOnly(IVersion version)
        {
            // Expression contains a pre-release
            if (string.IsNullOrEmpty(version.Release))
                return false;

            // A null original string is treated as empty, so the result is false for any version
            // that has a pre-release label.
            return (version.OriginalString ?? string.Empty).StartsWith(version.Release);
        }
    }
}
