/*
 * Holds the settings for a partial export on top of the base export settings: which project
 * groups, projects and releases to include, and which kinds of data to leave out. The shorter
 * constructor fills only project names, a release version and four ignore flags. The longer one
 * sets every field and also passes inline script handling to the base. ToString lists the settings
 * one per indented line under the base text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;
using Octopus.Versioning;

namespace Octopus.Migrator.ExportProcess
{
    public class PartialExporterConfiguration : ExporterConfiguration
    {
        public readonly List<string> ProjectNames;
        public readonly string ReleaseVersion;
        public readonly bool IgnoreCertificates;
        public readonly bool IgnoreMachines;
        public readonly bool IgnoreDeployments;
        public readonly bool IgnoreTenants;
        /// <summary>
        /// Names of the project groups whose projects are all exported.
        /// </summary>
        public readonly List<string> ProjectGroupNames = new List<string>();
        /// <summary>
        /// The releases chosen by the release expression, between LowerBoundary and UpperBoundary.
        /// </summary>
        public readonly ReleaseRangeKind ReleaseRange;
        /// <summary>
        /// These bounds are read together with ReleaseRange, and both are null when the shorter
        /// constructor is used.
        /// </summary>
        public readonly IVersion LowerBoundary;
        public readonly IVersion UpperBoundary;
        public readonly bool IgnoreHistory;

        /// <summary>
        /// How the release expression selects releases: none (history ignored), all of them, the
        /// one version given, or every version between the two bounds, both included.
        /// </summary>
        public enum ReleaseRangeKind
        {
            /// <summary>
            /// This member has value 0, so it is also the ReleaseRange the shorter constructor
            /// leaves in place.
            /// </summary>
            IgnoreReleases,
            All,
            ExactMatch,
            BetweenAndIncluding,
        }
        
        /// <summary>
        /// Readonly fields this constructor does not set keep their defaults: ProjectGroupNames
        /// stays the empty list from its initializer, ReleaseRange stays IgnoreReleases, both
        /// bounds stay null and IgnoreHistory stays false.
        /// </summary>
        public PartialExporterConfiguration(
            string directory, 
            IMasterKeyEncryption encryption, 
            JsonSerializerSettings jsonSerializerSettings, 
            List<string> projectNames, 
            string releaseVersion,
            bool ignoreCertificates,
            bool ignoreMachines,
            bool ignoreDeployments,
            bool ignoreTenants,
            bool includeTaskLogs,
            bool cleanDirectory)
            : base(directory, encryption, jsonSerializerSettings, includeTaskLogs, cleanDirectory)
        {
            ProjectNames = projectNames;
            ReleaseVersion = releaseVersion;
            IgnoreCertificates = ignoreCertificates;
            IgnoreMachines = ignoreMachines;
            IgnoreDeployments = ignoreDeployments;
            IgnoreTenants = ignoreTenants;
        } 

        /// <summary>
        /// Replaces the ProjectGroupNames initializer with the list passed in, and forwards inline
        /// script handling to the base constructor, which the shorter overload does not.
        /// </summary>
        public PartialExporterConfiguration(
            string directory,
            IMasterKeyEncryption encryption,
            JsonSerializerSettings jsonSerializerSettings,
            List<string> projectGroupNames,
            List<string> projectNames,
            string releaseVersion,
            ReleaseRangeKind releaseRange,
            IVersion lowerBoundary,
            IVersion upperBoundary,
            bool ignoreHistory,
            bool ignoreDeployments,
            bool ignoreTenants,
            bool ignoreCertificates,
            bool ignoreMachines,
            bool includeTaskLogs,
            bool cleanDirectory,
            InlineScriptBehaviour inlineScriptHandling)
            : base(directory, encryption, jsonSerializerSettings, includeTaskLogs, cleanDirectory, inlineScriptHandling)
        {
            ProjectGroupNames = projectGroupNames;
            ProjectNames = projectNames;
            ReleaseVersion = releaseVersion;
            ReleaseRange = releaseRange;
            LowerBoundary = lowerBoundary;
            UpperBoundary = upperBoundary;
            IgnoreHistory = ignoreHistory;
            IgnoreDeployments = ignoreDeployments;
            IgnoreTenants = ignoreTenants;
            IgnoreCertificates = ignoreCertificates;
            IgnoreMachines = ignoreMachines;
        }

        public override string ToString()
        {
            // Starts with the base settings text, then adds one indented line per setting, joined
            // with the platform newline.
            return string.Join(System.Environment.NewLine,
                base.ToString(),
                $"  Project groups: {string.Join(", ", ProjectGroupNames)}",
                $"  Projects: {string.Join(", ", ProjectNames)}",
                $"  Releases: {ReleaseRange} {LowerBoundary} {UpperBoundary}".TrimEnd(),
                $"  Ignore history: {IgnoreHistory}",
                $"  Ignore deployments: {IgnoreDeployments}",
                $"  Ignore tenants: {IgnoreTenants}",
                $"  Ignore certificates: {IgnoreCertificates}",
                $"  Ignore machines: {IgnoreMachines}");
        }
    }
}
