/*
 * Describes the calling client: its raw user agent, whether it is the Octopus .NET client and
 * which version, and its IP address when that is known.
 */
using System.Net;
using Octopus.Versioning.Semver;

namespace Octopus.Core.AutomationContexts;

public interface IAutomationContext
{
    string RawUserAgent { get; }
    bool IsOctopusDotNetClient { get; }
    SemanticVersion? OctopusDotNetClientVersion { get; }
    IPAddress? GetClientIpAddress();
}
