/*
 * Message type with no payload; its delivery alone is the signal.
 */
using Pipefish;

namespace CalvaDor.Orchestration.Retention
{
    public class ApplyNextRetentionPolicyBatchCommand : IMessage
    {
    }
}
