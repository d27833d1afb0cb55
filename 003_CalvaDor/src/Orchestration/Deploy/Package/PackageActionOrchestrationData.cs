/*
 * Holds the state for a package deployment action, made up entirely of the inherited
 * tentacle-action fields, with no fields of its own.
 */
using Octopus.Platform.Deployment.Messages.Package;
using Octopus.Platform.Deployment.Variables;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Model;
using CalvaDor.Orchestration.Deploy.Steps;
using Pipefish;
using Pipefish.Supervision;

namespace CalvaDor.Orchestration.Deploy.Package
{
    public class PackageActionOrchestrationData : TentacleActionOrchestrationData
    {
    }
}
