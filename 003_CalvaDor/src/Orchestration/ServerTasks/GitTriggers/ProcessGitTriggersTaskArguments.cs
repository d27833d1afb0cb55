/*
 * Declares an empty internal arguments type with nullable annotations enabled.
 */
#nullable enable
namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

internal class ProcessGitTriggersTaskArguments
{
}
