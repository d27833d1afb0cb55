/*
 * Persistent data carried between messages of one tentacle script run.
 */
using Octopus.Platform.Model;

namespace CalvaDor.Orchestration.RunScript
{
    public class RunScriptOnTentacleOrchestrationData
    {
        public ReferenceCollection RelatedDocumentIds { get; set; }
        public string MachineSquid { get; set; }
    }
}
