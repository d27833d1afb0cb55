namespace Octopus.Core.Resources.Accounts
{
    /// <summary>
    /// Represents a single usage of a resource in OctopusDeploy. This could be Project, Library Variable Set, Tenant Variables, Certificates etc
    /// </summary>
    public class TargetUsageEntry
    {
        /// <summary>
        /// The Target where the resource is being consumed from
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// Id of Target where the resource is being consumed from
        /// </summary>
        public string TargetId { get; set; }
    }
}
