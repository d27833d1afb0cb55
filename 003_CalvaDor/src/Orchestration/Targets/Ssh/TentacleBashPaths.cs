/*
 * Supplies bash paths for scripts run on a Tentacle: the variable files sit in the current
 * directory, and TentacleHome, TentacleApplications and TentacleJournal stay as shell variable
 * references. Reading TentacleInstanceName throws.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Ssh;

public class TentacleBashPaths : IBashPaths
{
    public string PlatformVariablesFilename => "Variables.Bash.secret";
    public string CommonVariablesFilename => "Variables.secret";
    public string WorkingDirectory => ".";
    public string TentacleInstanceName => throw new NotImplementedException("This value is defined on the Tentacle");
    public string TentacleHome { get; } = "$TentacleHome";

    public string TentacleApplications { get; } = "$TentacleApplications";

    public string TentacleJournal { get; } = "$TentacleJournal";
}
