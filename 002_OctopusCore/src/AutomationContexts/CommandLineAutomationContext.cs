/*
 * Describes a command-line caller as a context with the fixed user agent "CommandLine", which is
 * not the .NET client, has no client version and has no client IP address.
 */
using System.Net;
using Octopus.Versioning.Semver;

namespace Octopus.Core.AutomationContexts
{
    public class CommandLineAutomationContext : IAutomationContext
    {
        public static string UserAgent => "CommandLine";
        public string RawUserAgent => UserAgent;
        public bool IsOctopusDotNetClient => false;
        public SemanticVersion? OctopusDotNetClientVersion => null;
        public IPAddress GetClientIpAddress() => null;
    }
}
