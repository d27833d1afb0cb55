/*
 * Message contract holding the default render mode for the dashboard.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class PerformanceConfigurationResource : Resource
    {
        public DashboardRenderMode DefaultDashboardRenderMode { get; set; }
    }
}
