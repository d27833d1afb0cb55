/*
 * Key strings for coordinator pauses; each constant's value equals its name.
 */
namespace Octopus.Core.Orchestration;

public class BlockingThreadTypes
{
    public const string ServerTaskQueue = nameof(ServerTaskQueue);
    public const string ServerTaskCancellation = nameof(ServerTaskCancellation);
}
