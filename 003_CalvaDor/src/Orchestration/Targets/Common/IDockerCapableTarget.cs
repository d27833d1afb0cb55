/*
 * Runs Docker operations on a target: running a staged package, setting up a network and stopping.
 * Each operation returns a ScriptResult.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IDockerCapableTarget
    {
        ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest);
        ScriptResult DockerNetwork(TargetManifest targetManifest);
        ScriptResult DockerStop(TargetManifest targetManifest);
    }
}
