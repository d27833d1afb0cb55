/*
 * Copies the output variables, output actions, result message and exit code of an
 * IActionHandlerResult into a new ExecutionsActionResult, unchanged.
 */
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromActionHandlerResultToExecutionsActionResult
{
    public static ExecutionsActionResult Map(IActionHandlerResult actionHandlerResult)
    {
        return new ExecutionsActionResult(
            actionHandlerResult.OutputVariables,
            actionHandlerResult.OutputActions,
            actionHandlerResult.ResultMessage,
            actionHandlerResult.ExitCode);
    }
}
