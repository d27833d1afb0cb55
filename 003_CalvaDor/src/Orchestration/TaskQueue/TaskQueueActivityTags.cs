/*
 * Tag names under the task_queue prefix for recording queue decisions: node name, fairness,
 * applied cluster and node caps, running counts, workloads and the number of tasks to execute.
 */
namespace CalvaDor.Orchestration.TaskQueue;

public static class TaskQueueActivityTags
{
    public const string NodeName = "task_queue.node.name";
    public const string Fairness = "task_queue.fairness";
    public const string AppliedClusterTaskCap = "task_queue.applied_cluster_task_cap";
    /// <summary>
    /// The cluster and node caps have separate tags, so the value applied at each level can be
    /// recorded on its own.
    /// </summary>
    public const string AppliedNodeTaskCap = "task_queue.applied_node_task_cap";
    public const string ClusterCurrentlyRunning = "task_queue.cluster_currently_running";
    public const string NodeCurrentlyRunning = "task_queue.node_currently_running";
    /// <summary>
    /// The constant is named ClusterWorkload, but its tag value reads cluster_prospective_workload.
    /// </summary>
    public const string ClusterWorkload = "task_queue.cluster_prospective_workload";
    public const string NodeWorkload = "task_queue.node_workload";
    public const string TasksToExecute = "task_queue.num_tasks_to_execute";
    public const string TasksToExecuteOnNode = "task_queue.num_tasks_to_execute_on_node";
}
