/*
 * Describes work started by the server itself as a context with the fixed user agent "Server",
 * which is not the .NET client and has no client version or IP address.
 */
using System.Net;
using Octopus.Versioning.Semver;

namespace Octopus.Core.AutomationContexts
{
    public class SystemAutomationContext : IAutomationContext
    {
        public static string UserAgent => "Server";
        public string RawUserAgent => UserAgent;
        public bool IsOctopusDotNetClient => false;
        public SemanticVersion? OctopusDotNetClientVersion => null;
        public IPAddress GetClientIpAddress() => null;
    }
}
