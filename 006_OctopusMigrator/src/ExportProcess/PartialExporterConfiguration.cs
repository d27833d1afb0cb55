using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Migrator.ExportProcess
{
    /// <summary>
    /// Export settings that narrow a full export to the named projects and can leave out
    /// certificates, machines, deployments and tenants.
    /// </summary>
    public class PartialExporterConfiguration : ExporterConfiguration
    {
        /// <summary>
        /// Names of the projects to export; the list is kept as passed in, not copied.
        /// </summary>
        public readonly List<string> ProjectNames;
        /// <summary>
        /// Release version filter passed through to the exporter as given.
        /// </summary>
        public readonly string ReleaseVersion;
        public readonly bool IgnoreCertificates;
        public readonly bool IgnoreMachines;
        public readonly bool IgnoreDeployments;
        public readonly bool IgnoreTenants;
        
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
    }
}
