/*
 * Holds plain persisted state for a step run on a machine: the related document references, the
 * machine id and the deployment action id.
 */
using Octopus.Platform.Deployment.Messages.Package;
using Octopus.Platform.Deployment.Variables;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Model;
using Pipefish;
using Pipefish.Supervision;

namespace CalvaDor.Orchestration.Deploy.Steps
{
    public class TentacleActionOrchestrationData
    {
        public ReferenceCollection RelatedDocumentIds { get; set; }

        public string MachineId { get; set; }

        public string DeploymentActionId { get; set; }
    }
}
