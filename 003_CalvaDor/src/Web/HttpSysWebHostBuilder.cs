using System;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web
{
    /// <summary>
    /// Windows-only because HTTP.sys is a Windows kernel driver; the Kestrel builder serves other
    /// platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class HttpSysWebHostBuilder : IOctopusWebHostBuilder
    {
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;

        public HttpSysWebHostBuilder(INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore)
        {
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
        }

        public void BuildHost(IWebHostBuilder builder, Uri[] prefixes)
        {
            builder.UseHttpSys(options =>
            {
                // Synchronous body reads are allowed here and in the Kestrel builder, so both
                // hosts behave the same for code that reads the body synchronously.
                options.AllowSynchronousIO = true;
                options.MaxRequestBodySize = nodeWebPortalConfigurationStore.GetMaxRequestBodySizeInBytes();
                // The cast to a string lets you specify any prefix domains. 
                // The HttpSys library turns `http://localhost` into `http://+`, but then forbids you
                // from specifying a prefix with host domains (i.e. "server.local", or "mydomain.com").
                // https://docs.microsoft.com/en-us/dotnet/api/system.net.httplistenerprefixcollection.add?view=netcore-3.1
                foreach (var prefix in prefixes)
                {
                    var prefixString = prefix.ToString();
                    if (!prefix.Host.Contains(".")) prefixString = prefixString.Replace("localhost", "+");
                    options.UrlPrefixes.Add(prefixString);
                }
            });
        }
    }
}
