/*
 * Pairs the version string a Tentacle reports with its .NET runtime description. The mediator
 * compares Version exactly, and the factory reads DotNetDescription on Windows.
 */
namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public record TentacleVersionInfo(string Version, string DotNetDescription);
}
