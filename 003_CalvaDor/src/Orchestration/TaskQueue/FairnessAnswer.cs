/*
 * Possible answers when asking whether this node can take queued tasks now.
 */
namespace CalvaDor.Orchestration.TaskQueue;

public enum FairnessAnswer
{
    NodeTooBusy,
    TasksCanBeExecuted,
    NoTasksToExecute,
    BackOff,
    InMaintenance,
    ClusterLimitedByLicense
}
