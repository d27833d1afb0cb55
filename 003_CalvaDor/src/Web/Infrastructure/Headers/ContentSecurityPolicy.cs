/*
 * Builds the Content Security Policy response headers, but only when the configuration memento
 * enables CSP. It can emit an optional Report-To group header, then the enforced policy from the
 * default generator, then a report-only policy when a second generator is configured.
 * BuildHeaderValue joins each generator's directive pairs into one value.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class ContentSecurityPolicy : IProvideResponseHeaders
    {
        private readonly ContentSecurityPolicyReportingConfiguration reportingConfiguration;
        private readonly IContentSecurityPolicyGeneratorConfiguration contentSecurityPolicyGeneratorConfiguration;

        public ContentSecurityPolicy(ContentSecurityPolicyReportingConfiguration reportingConfiguration,
            IContentSecurityPolicyGeneratorConfiguration contentSecurityPolicyGeneratorConfiguration)
        {
            this.reportingConfiguration = reportingConfiguration;
            this.contentSecurityPolicyGeneratorConfiguration = contentSecurityPolicyGeneratorConfiguration;
        }

        public bool AppliesToHalibutConnection => true;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfigurationMemento, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string nonce)
        {
            // The method is an iterator, so yield break here means no CSP headers at all, not even
            // Report-To.
            if(!webConfigurationMemento.ContentSecurityPolicyEnabled) yield break;

            // The Report-To value is JSON built by concatenation, with max_age 31536000 seconds
            // (one year) and the configured URL as the single endpoint.
            if(!string.IsNullOrWhiteSpace(reportingConfiguration.ReportTo))
                 yield return new KeyValuePair<string, string>("Report-To", "{\"group\":\"default\",\"max_age\":31536000,\"endpoints\":[{\"url\":\"" + (reportingConfiguration.ReportTo) + "\"}],\"include_subdomains\":true}");

            var components = contentSecurityPolicyGeneratorConfiguration.Default.GenerateComponents(webConfigurationMemento, nonce).ToArray();
            yield return new KeyValuePair<string, string>("Content-Security-Policy", BuildHeaderValue(components));

            if (contentSecurityPolicyGeneratorConfiguration.HasReportOnly)
            {
                components = contentSecurityPolicyGeneratorConfiguration.ReportOnly.GenerateComponents(webConfigurationMemento, nonce).ToArray();

                // The CSP standard has browsers ignore sandbox in report-only policies, so it is
                // removed from this copy only.
                if (components.Any(c => c.Key == "sandbox"))
                {
                    components = components.Where(c => c.Key != "sandbox").ToArray();
                }

                yield return new KeyValuePair<string, string>("Content-Security-Policy-Report-Only", BuildHeaderValue(components));
            }
        }

        /// <summary>
        /// Example: (default-src, 'none') and (block-all-mixed-content, "") give "default-src
        /// 'none'; block-all-mixed-content;"; values are trimmed, which drops the trailing space
        /// BuildDomainList leaves.
        /// </summary>
        internal static string BuildHeaderValue(KeyValuePair<string, string>[] components)
        {
            return string.Join("; ", components.Select(c => string.IsNullOrEmpty(c.Value) ? c.Key : $"{c.Key} {c.Value.Trim()}")) + ";";
        }
    }
}
