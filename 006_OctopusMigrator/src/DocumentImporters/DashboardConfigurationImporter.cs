using Octopus.Core.Model.Dashboards;
using Octopus.Core.Validation;

namespace Octopus.Migrator.DocumentImporters
{
    /// <summary>
    /// A dashboard configuration has no name, so the convention matches it on its id.
    /// </summary>
    public class DashboardConfigurationImporter : ConventionBasedImporter<DashboardConfiguration, DashboardConfigurationValidator>
    {
    }
}
