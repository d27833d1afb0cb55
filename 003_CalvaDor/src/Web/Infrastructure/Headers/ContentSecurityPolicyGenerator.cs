/*
 * Generates the directive list for one CSP header as ordered name/value pairs. It combines fixed
 * sources with domains from the memento's dynamic extension settings, an optional nonce, the
 * frame-ancestors value mapped from X-Frame-Options, and the reporting configuration. The
 * enumeration is lazy, so the memento and toggle are read each time a caller enumerates it;
 * ContentSecurityPolicy materialises it once per header.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class ContentSecurityPolicyGenerator : IContentSecurityPolicyGenerator
    {
        private ContentSecurityPolicyReportingConfiguration reportingConfiguration;
        private BaseUriFeatureToggle baseUriFeatureToggle;

        public ContentSecurityPolicyGenerator(ContentSecurityPolicyReportingConfiguration reportingConfiguration,
            BaseUriFeatureToggle baseUriFeatureToggle)
        {
            this.reportingConfiguration = reportingConfiguration;
            this.baseUriFeatureToggle = baseUriFeatureToggle;
        }

        public IEnumerable<KeyValuePair<string, string>> GenerateComponents(IWebConfigurationMemento webConfigurationMemento, string nonce)
        {
            var settings = webConfigurationMemento.DynamicExtensionsSettings;

            // The nonce is added only when one was supplied and unsafe script sources are off; its
            // trailing space lets it sit between the domain list and the fixed script sources,
            // e.g. nonce abc gives "'nonce-abc' ".
            var nonceString = !string.IsNullOrWhiteSpace(nonce) && !webConfigurationMemento.UnsafeScriptSourceEnabled
                ? $"'nonce-{nonce}' " : "";

            var frameAncestors = XFrameOptions.MapToFrameAncestors(
                webConfigurationMemento.XFrameOptions,
                webConfigurationMemento.XFrameOptionAllowFrom);

            // report-uri is emitted only when configured, and then first, ahead of default-src.
            if(!string.IsNullOrWhiteSpace(reportingConfiguration.ReportUri))
                yield return new KeyValuePair<string, string>("report-uri", reportingConfiguration.ReportUri);

            yield return new KeyValuePair<string, string>("default-src", "'none'");
            // Configured connect domains come before the fixed origins; the trailing space from
            // BuildDomainList is removed by the trim in BuildHeaderValue.
            yield return new KeyValuePair<string, string>("connect-src", this.BuildDomainList(settings.ConnectDomains.Concat(new[]{
                "https://telemetry.vendor.example",
                "https://features.vendor.example",
                "https://experiences.vendor.example",
                "https://sr-client-cfg.amplitude.com",
                "https://api-sr.amplitude.com",
                "https://adora-cdn.com",
                "https://*.adora-cdn.com",
                "'self'"
            })));
            yield return new KeyValuePair<string, string>("font-src", "data: 'self'");
            // The data: prefix is always present, even when no image domains are configured.
            yield return new KeyValuePair<string, string>("img-src", "data: " + this.BuildDomainList(settings.ImageDomains.Concat(new[]{
                "https://www.gravatar.com",
                "https://avatars.githubusercontent.com",
                "https://experiences.vendor.example",
                "https://i.ytimg.com",
                "'self'"
            })));
            // Framing ancestors and script sources are yielded as separate directives. An empty
            // frame-ancestors value means framing is not restricted, so no directive is yielded.
            if (!string.IsNullOrEmpty(frameAncestors))
                yield return new KeyValuePair<string, string>("frame-ancestors", frameAncestors.TrimEnd(';'));
            yield return new KeyValuePair<string, string>("script-src", $"{this.BuildDomainList(settings.ScriptDomains)}{nonceString}https://experiences.vendor.example https://adora-cdn.com https://*.adora-cdn.com 'self' 'report-sample'");
            yield return new KeyValuePair<string, string>("style-src", "inline: 'self' 'unsafe-inline'");
            yield return new KeyValuePair<string, string>("worker-src", "'self'");
            yield return new KeyValuePair<string, string>("frame-src", "youtube.com www.youtube.com calendly.com https://experiences.vendor.example");
            // An empty value makes BuildHeaderValue write the bare directive name.
            yield return new KeyValuePair<string, string>("block-all-mixed-content", string.Empty);
            yield return new KeyValuePair<string, string>("media-src", "'self'");

            if(baseUriFeatureToggle.IsEnabled)
            {
                // Only while the toggle is enabled; a null BaseUri falls back to 'none', which
                // allows no base element URL.
                yield return new KeyValuePair<string, string>("base-uri", reportingConfiguration.BaseUri ?? "'none'");
            }

            // sandbox is yielded last; ContentSecurityPolicy strips it again when building a
            // report-only header.
            yield return new KeyValuePair<string, string>("sandbox", "allow-same-origin allow-scripts allow-forms allow-popups allow-modals allow-downloads allow-popups-to-escape-sandbox");
        }
    }
}
