/*
 * Each Create call builds a message-driven execution around a newly constructed
 * ScriptOutputActionExecutionId.
 */
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public class EventBasedScriptOutputActionExecutionFactory
    : IScriptOutputActionExecutionFactory
{
    public BaseScriptOutputActionExecution Create()
    {
        return new EventBasedScriptOutputActionExecution(new ScriptOutputActionExecutionId());
    }
}
