/*
 * Builds a DashboardResource from a configuration; the tag matcher defaults to null and the
 * highest-latest-version flag to false, so callers may omit both.
 */
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Components
{
    public interface IDashboardBuilder
    {
        DashboardResource BuildDashboard(DashboardConfiguration configuration, TenantTagMatcher tenantTagMatcher = null, bool highestLatestVersionPerProjectAndEnvironment = false);
    }
}
