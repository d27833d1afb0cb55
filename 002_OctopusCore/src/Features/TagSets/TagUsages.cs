using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.TagSets
{
    /// <summary>
    /// Where the tags of a tag set are in use: the names of the tenants, deployment targets,
    /// accounts, certificates, insights reports, variable sets, environments, projects and runbooks
    /// that carry them, and per project the parts of it that use them. A tag still in use cannot be
    /// removed (TagUsageValidator).
    /// </summary>
    public class TagUsages
    {
        public List<string> TenantNames { get; } = new();
        public List<string> MachineNames { get; } = new();
        public List<string> AccountNames { get; } = new();
        public List<string> CertificateNames { get; } = new();
        public List<string> InsightsReportNames { get; } = new();
        public List<string> LibraryVariableSetNames { get; } = new();
        public List<string> EnvironmentNames { get; } = new();
        public List<string> ProjectNames { get; } = new();
        public List<string> RunbookNames { get; } = new();

        public Dictionary<ProjectId, TagUsagesInProject> ProjectUsages { get; } = new();
    }

    /// <summary>
    /// The parts of one project that use a tag. Usages found for several tags are merged into one
    /// entry per project.
    /// </summary>
    public class TagUsagesInProject
    {
        public string ProjectName { get; set; } = string.Empty;
        public bool IsUsedInDeploymentProcess { get; set; }
        public bool IsUsedInVariableSet { get; set; }
        public HashSet<string> ChannelNames { get; set; } = new();
        public HashSet<string> RunbookNames { get; set; } = new();
        public HashSet<string> TriggerNames { get; set; } = new();
        public HashSet<string> FeatureToggleNames { get; set; } = new();
    }
}
