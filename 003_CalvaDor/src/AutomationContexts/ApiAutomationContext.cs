/*
 * Gives IAutomationContext access to the current HTTP request: the caller's raw user agent,
 * whether that user agent is recognised as the client, that client's version, and the caller's IP
 * address.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Octopus.Core.AutomationContexts;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web;
using Octopus.Versioning.Semver;

namespace CalvaDor.AutomationContexts
{
    public class ApiAutomationContext : IAutomationContext
    {
        private readonly IHttpContextAccessor contextAccessor;
        private readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
 
        public ApiAutomationContext(IHttpContextAccessor contextAccessor, IOriginalClientIpAddressRetriever originalClientIpAddressRetriever)
        {
            this.contextAccessor = contextAccessor;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
        }

        /// <summary>
        /// The three properties below go through this method, so they throw
        /// InvalidOperationException when no HttpContext is available.
        /// </summary>
        HttpContext GetRequiredHttpContext()
        {
            return contextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is not available");
        }

        public string? RawUserAgent => GetRequiredHttpContext().Request.Headers.GetUserAgentHeaderValue();
        public bool IsOctopusDotNetClient => GetRequiredHttpContext().Request.Headers.GuessUserAgent() == CalvaDor.Web.UserAgentParser.UserAgent.OctopusDotNetClient;
        public SemanticVersion? OctopusDotNetClientVersion => GetRequiredHttpContext().Request.Headers.CallerOctopusClientVersion();

        public IPAddress? GetClientIpAddress()
        {
            // Unlike the properties, this returns null instead of throwing when there is no
            // HttpContext.
            return contextAccessor.HttpContext == null ? null : originalClientIpAddressRetriever.Get(contextAccessor.HttpContext);
        }
    }
}
