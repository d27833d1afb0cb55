/*
 * Tests the scheduler that runs a cluster-wide job coordinator and a per-node job coordinator on a
 * background loop. The first test records the order of the loop's calls and waits for the node
 * jobs before stopping. The second checks that jobs from both coordinators are listed together and
 * looked up by type name. The substitutes are fields, so each test configures them before building
 * the scheduler.
 */
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Clustering;
using Octopus.Time;

namespace Octopus.Tests.Core;

public class SchedulerTests
{
    readonly IOctopusClusterService cluster = Substitute.For<IOctopusClusterService>();
    readonly IOnePerClusterJobCoordinator clusterJobs = Substitute.For<IOnePerClusterJobCoordinator>();
    readonly IOnEveryNodeJobCoordinator nodeJobs = Substitute.For<IOnEveryNodeJobCoordinator>();

    Scheduler NewScheduler() => new(Substitute.For<Serilog.ILogger>(), cluster, Substitute.For<IClock>(), clusterJobs, nodeJobs);

    [Fact]
    public void Scheduler_job_marks_unresponsive_nodes_offline_and_heartbeats_before_running_cluster_then_node_jobs_until_stopped()
    {
        // A concurrent queue, because the scheduler's loop writes to it from another thread while
        // the test reads it afterwards.
        var calls = new System.Collections.Concurrent.ConcurrentQueue<string>();
        cluster.GetHeartbeatSleepTime().Returns(TimeSpan.FromMinutes(1));
        cluster.SetOtherUnresponsiveNodesOffline(Arg.Any<CancellationToken>()).Returns(_ => { calls.Enqueue("offline"); return Task.CompletedTask; });
        cluster.TryHeartbeat(Arg.Any<CancellationToken>()).Returns(_ => { calls.Enqueue("heartbeat"); return Task.CompletedTask; });
        clusterJobs.Run(Arg.Any<CancellationToken>()).Returns(_ => { calls.Enqueue("cluster jobs"); return DateTimeOffset.MaxValue; });
        using var nodeJobsRan = new ManualResetEventSlim();
        nodeJobs.Run(Arg.Any<CancellationToken>()).Returns(_ => { calls.Enqueue("node jobs"); nodeJobsRan.Set(); return DateTimeOffset.MaxValue; });
        using var scheduler = NewScheduler();

        scheduler.Start();
        Assert.True(scheduler.IsRunning);
        // Only the node jobs set the event, and they come last in the expected order, so a
        // successful wait of up to 30 seconds means one full pass has run.
        Assert.True(nodeJobsRan.Wait(TimeSpan.FromSeconds(30)));
        scheduler.Stop();

        Assert.False(scheduler.IsRunning);
        var order = calls.ToList();
        Assert.Equal(new[] { "offline", "heartbeat" }, order.Take(2));
        // Offline marking and the heartbeat must come first, and the cluster jobs must fall
        // between them and the node jobs. For example, the order offline, heartbeat, cluster jobs,
        // node jobs puts the cluster jobs at index 2, inside the range 2 to 2.
        Assert.InRange(order.IndexOf("cluster jobs"), 2, order.IndexOf("node jobs") - 1);
    }

    class CleanupJob { }
    class HealthJob { }

    [Fact]
    public void Jobs_are_found_by_type_name_across_cluster_and_node_jobs()
    {
        // The cluster job is keyed by the name cleanup, which differs from its type name
        // CleanupJob.
        clusterJobs.Jobs.Returns(new Dictionary<string, JobDefinition> { ["cleanup"] = new() { ConcreteType = typeof(CleanupJob) } });
        nodeJobs.Jobs.Returns(new[] { new JobDefinition { ConcreteType = typeof(HealthJob) } });
        var scheduler = NewScheduler();

        Assert.Equal(2, scheduler.AllJobs().Count);
        Assert.Equal(typeof(HealthJob), scheduler.GetJob("HealthJob").ConcreteType);
        // Lookup goes by type name, so the dictionary key cleanup finds nothing and throws.
        Assert.Throws<InvalidOperationException>(() => scheduler.GetJob("cleanup"));
    }
}
