/*
 * Defines the web portal configuration document stored under the id "webportal", with its settings
 * held in a nested JsonColumn object. Typed wrapper properties read and write through to that
 * object. Each settings class starts with default values, so a newly created document already has
 * a full security and logging configuration.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using Octopus.Data.Model.Configuration;
using CalvaDor.Extensibility.HostServices.Web;
using Octopus.Core.DynamicExtensions;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.WebPortal
{
    public partial class WebPortalConfiguration : ConfigurationDocument
    {
        public static string SingletonId = "webportal";
        
        public WebPortalConfiguration() : base(SingletonId)
        {
        }
        
        /// <summary>
        /// NotMapped keeps these wrappers out of the data mapping; the values live in Json, and
        /// setting one replaces that part of Json.
        /// </summary>
        [NotMapped]
        public string ConfigurationSchemaVersion { get => Json.ConfigurationSchemaVersion; set { Json.ConfigurationSchemaVersion = value; }}
        [NotMapped]
        public WebPortalSecurity Security { get => Json.Security; set { Json.Security = value; }}
        [NotMapped]
        public CalvaDor.Extensibility.HostServices.Web.WebServer WebServer { get => Json.WebServer; set { Json.WebServer = value; }}
        [NotMapped]
        public WebPortalLogging Logging { get => Json.Logging; set { Json.Logging = value; }}
        
        JsonColumn Json { get; set; } = new JsonColumn();
        
        /// <summary>
        /// Putting most properties in a json column for flexibility.
        /// </summary>
        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public partial class JsonColumn
        {
            public string ConfigurationSchemaVersion { get; set; }
            public WebPortalSecurity Security { get; set; } = new WebPortalSecurity();
            /// <summary>
            /// The default is chosen from the operating system when the JsonColumn is created: IIS
            /// on Windows, Kestrel elsewhere.
            /// </summary>
            public CalvaDor.Extensibility.HostServices.Web.WebServer WebServer { get; set; } = OperatingSystem.IsWindows() ? CalvaDor.Extensibility.HostServices.Web.WebServer.IIS : CalvaDor.Extensibility.HostServices.Web.WebServer.Kestrel;
            public WebPortalLogging Logging { get; set; } = new WebPortalLogging();
        }
    }        
    
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class WebPortalSecurity
    {
        public string ReferrerPolicy { get; set; } = "no-referrer";
        public bool ContentSecurityPolicyEnabled { get; set; } = true;
        public string? CorsWhitelist { get; set; }
        public bool UnsafeScriptSourceEnabled { get; set; } = false;
        /// <summary>
        /// Read as seconds, the unit of the HSTS max-age directive, 31556926 is about 365.24 days.
        /// </summary>
        public long HttpStrictTransportSecurityMaxAge { get; set; } = 31556926;
        public bool HttpStrictTransportSecurityEnabled { get; set; } = false;
        public XOptions XOptions { get; set; } = new XOptions();
    }
    
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class XOptions
    {
        public string? XFrameOptionAllowFrom { get; set; }
        public XFrameOption XFrameOptions { get; set; }
    }
    
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class WebPortalLogging
    {
        /// <summary>
        /// This starts empty rather than null, so a new WebPortalLogging gives readers such as
        /// WebConfigurationMemento an empty array.
        /// </summary>
        public string[] TrustedProxies { get; set; } = [];
    }
}
