/*
 * Per-space license usage: counts of projects, tenants and machines, plus the space name, which
 * defaults to empty.
 */
namespace Octopus.Core.Resources
{
    public class SpaceLicenseUsageResource
    {
        public int ProjectsCount { get; set; }
        public int TenantsCount { get; set; }
        public int MachinesCount { get; set; }

        public string SpaceName { get; set; } = string.Empty;
    }
}
