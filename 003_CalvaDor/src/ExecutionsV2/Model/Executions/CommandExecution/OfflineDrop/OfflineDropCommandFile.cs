/*
 * Pairs a target file path with the text to write there.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop
{
    public record OfflineDropCommandFile(string Path, string Contents);
}
