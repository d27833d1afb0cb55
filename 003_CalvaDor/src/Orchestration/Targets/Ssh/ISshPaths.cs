/*
 * Exposes the Tentacle home, applications, journal and working directory paths, plus the
 * application instance name.
 */
namespace CalvaDor.Orchestration.Targets.Ssh
{
    public interface ISshPaths
    {
        string TentacleHome { get; }
        string TentacleApplications { get; }
        string TentacleJournal { get; }
        string WorkingDirectory { get; }
        string ApplicationInstanceName { get; }
    }
}
