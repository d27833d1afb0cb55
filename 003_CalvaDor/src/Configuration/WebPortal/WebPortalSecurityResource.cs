namespace CalvaDor.Configuration.WebPortal
{
    /// <summary>
    /// The security header settings of the web portal as the API shows them; the frame options are
    /// nested and start non-null.
    /// </summary>
    public class WebPortalSecurityResource
    {
        public string ReferrerPolicy { get; set; }
        public bool ContentSecurityPolicyEnabled { get; set; }
        public string? CorsWhitelist { get; set; }
        public long HttpStrictTransportSecurityMaxAge { get; set; }
        public bool HttpStrictTransportSecurityEnabled { get; set; }
        public XOptionsResource XOptions { get; set; } = new XOptionsResource();
    }

    /// <summary>
    /// X-Frame-Options settings; the option is carried as the XFrameOption member's name.
    /// </summary>
    public class XOptionsResource
    {
        public string? XFrameOptionAllowFrom { get; set; }
        public string XFrameOptions { get; set; }
    }
}
