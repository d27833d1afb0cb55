/*
 * Declares a synchronous mapper that turns one DashboardConfiguration model into a
 * DashboardConfigurationResource.
 */
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.DashboardConfigurationMappings
{
    public interface ICreateDashboardConfigurationResourceFromDashboardConfiguration
    {
        DashboardConfigurationResource Create(DashboardConfiguration source);
    }
}
