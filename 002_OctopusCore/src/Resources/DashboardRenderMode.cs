/*
 * Chooses whether a dashboard virtualizes only its columns or both rows and columns.
 */
namespace Octopus.Core.Resources
{
    public enum DashboardRenderMode
    {
        VirtualizeColumns,
        VirtualizeRowsAndColumns,
    }
}
