/*
 * Converts a dashboard item model into its resource form.
 */
using Octopus.Core.Model.Dashboards;

namespace Octopus.Core.Resources
{
    public interface IDashboardItemResourceMapper
    {
        DashboardItemResource Convert(DashboardItem item);
    }
}
