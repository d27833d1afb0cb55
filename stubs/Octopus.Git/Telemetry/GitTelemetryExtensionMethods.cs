// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Octopus.Git.Telemetry;

public static class GitTelemetryExtensionMethods
{
    static readonly ActivitySource ActivitySource = new("Octopus.Git");

    /// <summary>
    /// Starts a trace activity named after the calling type and member, for example
    /// "RawGitRepository.ListBranches"; null when nothing listens.
    /// </summary>
    public static Activity? StartGitActivity(this object source, [CallerMemberName] string name = "")
        => ActivitySource.StartActivity($"{source.GetType().Name}.{name}");
}
