/*
 * Groups the releases of one project that use a resource, naming each release by its id and
 * version.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources.Accounts
{
    public class ReleaseUsage
    {
        public ReleaseUsage()
        {
            // Starts as an empty list so entries can be added without a null check.
            Releases = new List<ReleaseUsageEntry>();
        }

        public string ProjectName { get; set; }
        public string ProjectId { get; set; }
        public ICollection<ReleaseUsageEntry> Releases { get; set; }
    }

    /// <summary>
    /// A single release usage. 
    /// </summary>
    public class ReleaseUsageEntry
    {
        public string ReleaseId { get; set; }
        public string ReleaseVersion { get; set; }
    }
}
