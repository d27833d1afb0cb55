/*
 * Lists the error outcomes of a Calamari execution, with None as the default value.
 */
namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

public enum CalamariExecutionError
{
    None,
    ScriptExecutionError,
    MissingTool,
    TooManyToolInstallationAttempts
}
