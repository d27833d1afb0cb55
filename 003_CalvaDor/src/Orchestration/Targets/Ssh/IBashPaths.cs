/*
 * Paths and file names a Bash target uses: Tentacle home, applications, journal and working
 * directory, plus instance name and variable file names.
 */
namespace CalvaDor.Orchestration.Targets.Ssh;

public interface IBashPaths
{
    public string TentacleHome { get; }
    public string TentacleApplications { get; }
    public string TentacleJournal { get; }
    public string WorkingDirectory { get; }
    string TentacleInstanceName { get; }
    string PlatformVariablesFilename { get; }
    string CommonVariablesFilename { get; }
}
