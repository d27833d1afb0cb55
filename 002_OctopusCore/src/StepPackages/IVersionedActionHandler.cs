/*
 * An action handler that also carries its version, prerelease flag, launcher and optional release
 * notes URL.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.StepPackages
{
    public interface IVersionedActionHandler : IActionHandler
    {
        string Version { get; }
        bool Prerelease { get; }
        string Launcher { get; }
        string? ReleaseNotesUrl { get; }
    }
}
