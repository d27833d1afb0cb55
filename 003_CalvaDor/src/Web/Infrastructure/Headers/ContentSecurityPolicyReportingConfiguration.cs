/*
 * Settings under the ContentSecurityPolicy scope: the report-uri target, the Report-To endpoint
 * URL, and an optional base-uri value.
 */
using Octopus.Core.Configuration;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class ContentSecurityPolicyReportingConfiguration : IEnvironmentVariableConfiguration
    {
        public string Scope => "ContentSecurityPolicy";

        public string ReportUri { get; set; }
        public string ReportTo { get; set; }

        public string BaseUri { get; set; }
    }
}
