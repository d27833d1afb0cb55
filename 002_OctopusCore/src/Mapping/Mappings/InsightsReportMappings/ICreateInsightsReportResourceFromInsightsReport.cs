/*
 * Declares a synchronous mapper that turns one InsightsReport into an InsightsReportResource.
 */
using Octopus.Core.Model.Insights;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.InsightsReportMappings
{
    public interface ICreateInsightsReportResourceFromInsightsReport
    {
        InsightsReportResource Create(InsightsReport source);
    }
}
