/*
 * Describes the server's web request proxy settings as a read-only API resource with a fixed id,
 * together with a snapshot of proxy environment variables. Each setting property has a display
 * name, ReadOnly(true) and a description constant that the settings provider also uses.
 * ProxyEnvironmentVariables reads HTTP_PROXY, HTTPS_PROXY and ALL_PROXY when it is constructed and
 * masks any user info in those URLs, while NO_PROXY is shown exactly as read.
 */
using IId = Octopus.Data.Model.IId;
using System.ComponentModel;
using CalvaDor.MessageContracts;

namespace CalvaDor.Configuration.Proxy
{
    [Description("This proxy configuration is only used for Web Requests from the Server; it is not used to talk to Listening Tentacles or SSH targets. [Learn more](https://oc.to/ProxySupport).")]
    public class ProxyConfigurationResource : IId
    {
        /// <summary>
        /// Id always returns this value, so every instance has the same identity.
        /// </summary>
        public const string SingletonId = "server-proxy";

        public const string ProxyHostDescription = "The host name or IP for the server to connect to the web";
        public const string ProxyPortDescription = "The port number to connect to the proxy host on";
        public const string ProxyPasswordDescription = "The password used to authenticate with the proxy host";
        public const string ProxyUsernameDescription = "The username used to authenticate with the proxy host";
        public const string UseDefaultProxyDescription = "Use the server default proxy configuration";

        public string Id => SingletonId;

        public LinkCollection Links { get; set; }

        [DisplayName("Proxy host")]
        [Description(ProxyHostDescription)]
        [ReadOnly(true)]
        public string ProxyHostName { get; set; }
        
        [DisplayName("Proxy port")]
        [Description(ProxyPortDescription)]
        [ReadOnly(true)]
        public int? ProxyPort { get; set; }
        
        [DisplayName("Proxy username")]
        [Description(ProxyUsernameDescription)]
        [ReadOnly(true)]
        public string ProxyUsername { get; set; }
        
        [DisplayName("Proxy password")]
        [Description(ProxyPasswordDescription)]
        [ReadOnly(true)]
        public SensitiveValue ProxyPassword { get; set; }
        
        [DisplayName("Use Default Proxy")]
        [Description(UseDefaultProxyDescription)]
        [ReadOnly(true)]
        public bool UseDefaultProxy { get; set; }

        [DisplayName("Proxy Environment Variables")]
        public ProxyEnvironmentVariables ProxyEnvironmentVariables { get; } = new ProxyEnvironmentVariables();
    }

    public class ProxyEnvironmentVariables
    {
        private static string? MaskUserInfo(string? url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url;

            if (string.IsNullOrEmpty(uri.UserInfo))
                return url;

            // The output is the URI's normalised text, not the original string, so it can differ
            // from the input, for example by gaining a trailing slash after the port. A user info
            // value with no colon is still replaced with ***:***.
            return uri.ToString().Replace(uri.UserInfo, "***:***");
        }

        [DisplayName("HTTP_PROXY")]
        [Description("Proxy used for HTTP requests")]
        [ReadOnly(true)]
        public string? HttpProxy { get; } = MaskUserInfo(Environment.GetEnvironmentVariable("HTTP_PROXY"));

        [DisplayName("HTTPS_PROXY")]
        [Description("Proxy used for HTTPS requests")]
        [ReadOnly(true)]
        public string? HttpsProxy { get; } = MaskUserInfo(Environment.GetEnvironmentVariable("HTTPS_PROXY"));

        [DisplayName("ALL_PROXY")]
        [Description("Proxy used for HTTP and/or HTTPS requests")]
        [ReadOnly(true)]
        public string? AllProxy { get; } = MaskUserInfo(Environment.GetEnvironmentVariable("ALL_PROXY"));

        [DisplayName("NO_PROXY")]
        [Description("Hosts excluded from proxying")]
        [ReadOnly(true)]
        public string? ExcludedHosts { get; } = Environment.GetEnvironmentVariable("NO_PROXY");
    }
}
