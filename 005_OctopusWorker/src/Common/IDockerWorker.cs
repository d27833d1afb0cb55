/*
 * Docker operations a worker can run against a target: run a container from a staged package, set
 * up a network, and stop, each driven by the target manifest.
 */
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public interface IDockerWorker
    {
        ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest);
        ScriptResult DockerNetwork(TargetManifest targetManifest);
        ScriptResult DockerStop(TargetManifest targetManifest);
    }
}
