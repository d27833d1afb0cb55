/*
 * Supplies the generators ContentSecurityPolicy uses: a fresh default generator on each Default
 * access, and a report-only generator that this implementation leaves null, so HasReportOnly is
 * false and no report-only header is emitted.
 */
namespace CalvaDor.Web.Infrastructure.Headers
{
    public interface IContentSecurityPolicyGeneratorConfiguration
    {
        IContentSecurityPolicyGenerator Default { get; }

        IContentSecurityPolicyGenerator ReportOnly { get; }

        /// <summary>
        /// Default interface member: any implementation returning a non-null ReportOnly turns the
        /// report-only header on.
        /// </summary>
        bool HasReportOnly => ReportOnly != null;
    }

    public class ContentSecurityPolicyGeneratorConfiguration : IContentSecurityPolicyGeneratorConfiguration
    {
        ContentSecurityPolicyReportingConfiguration reportingConfiguration;
        BaseUriFeatureToggle baseUriFeatureToggle;

        public ContentSecurityPolicyGeneratorConfiguration(ContentSecurityPolicyReportingConfiguration reportingConfiguration,
            BaseUriFeatureToggle baseUriFeatureToggle)
        {
            this.reportingConfiguration = reportingConfiguration;
            this.baseUriFeatureToggle = baseUriFeatureToggle;
        }

        public IContentSecurityPolicyGenerator Default => new ContentSecurityPolicyGenerator(reportingConfiguration, baseUriFeatureToggle);

        public IContentSecurityPolicyGenerator ReportOnly { get; } = null;
    }
}
