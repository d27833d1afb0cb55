/*
 * Defines the API resource for web portal settings, which carries an id, links, and nested
 * security and logging sections initialised to empty objects so they are never null on a new
 * instance. The string constants hold description texts for the portal settings.
 */
using System.ComponentModel;
using CalvaDor.MessageContracts;

namespace CalvaDor.Configuration.WebPortal
{
    public class WebPortalConfigResource : IResource<string>
    {
        public const string ForceSSLDescription = "Whether SSL should be required (HTTP requests get redirected to HTTPS)";
        public const string ListenPrefixesDescription = "Comma-separated list of HTTP.sys listen prefixes (e.g., 'http://localhost/octopus')";
        public const string MaxRequestBodySizeInBytesDescription = "Maximum allowed size of any request body in bytes. When unspecified the maximum request body size is unlimited.";
        public const string RequestLoggingEnabledDescription = "Whether to enable logging of web requests";

        public string Id { get; set; }

        public LinkCollection Links { get; set; }

        /// <summary>
        /// The ReadOnly attribute only marks the property in component metadata. The setter still
        /// works, and the settings provider replaces the whole object on writes.
        /// </summary>
        [ReadOnly(true)]
        public WebPortalSecurityResource Security { get; set; } = new WebPortalSecurityResource();

        [ReadOnly(true)]
        public WebPortalLoggingResource Logging { get; set; } = new WebPortalLoggingResource();
    }
}
