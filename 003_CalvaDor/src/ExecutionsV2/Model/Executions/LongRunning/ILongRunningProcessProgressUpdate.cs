/*
 * A progress update for a long-running process, carrying only its iteration count.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.LongRunning;

public interface ILongRunningProcessProgressUpdate
{
    int Iteration { get; }
}
