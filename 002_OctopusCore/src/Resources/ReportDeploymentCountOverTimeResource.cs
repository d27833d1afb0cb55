/*
 * Message contract pairing a project id with numeric report data on deployment counts over time.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class ReportDeploymentCountOverTimeResource : Resource
    {
        public ProjectId ProjectId { get; set; }
        public NumericReportData ReportData { get; set; }
    }
}
