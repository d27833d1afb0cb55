/*
 * Three tenancy modes that an insights report can be limited to.
 */
namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    public enum InsightsReportTenantMode
    {
        Untenanted,
        TenantedAndUntenanted,
        Tenanted
    }
}
