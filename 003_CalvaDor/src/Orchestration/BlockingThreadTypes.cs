/*
 * Holds two string constants named for server task queueing and cancellation.
 */
namespace CalvaDor.Orchestration
{
    public class BlockingThreadTypes
    {
        public const string ServerTaskQueue = "ServerTaskQueue";
        public const string ServerTaskCancellation = "ServerTaskCancellation";
    }
}
