/*
 * Declares synchronous get and change of the dashboard render mode setting.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Configuration.Performance;

public interface IPerformanceConfigurationStore
{
    DashboardRenderMode GetDashboardRenderMode();
    void ChangeDashboardRenderMode(DashboardRenderMode dashboardRenderMode);
}
