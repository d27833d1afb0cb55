/*
 * Creates a new script output action execution, taking no arguments.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public interface IScriptOutputActionExecutionFactory
{
    BaseScriptOutputActionExecution Create();
}
