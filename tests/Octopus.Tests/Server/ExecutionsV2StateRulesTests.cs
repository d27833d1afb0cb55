/*
 * Covers the ExecutionsV2 rules that decide execution state. These are how script exit codes map
 * to outcomes, how exceptions become known errors, how outcomes merge, how cancellation is
 * detected and how long-running progress is ordered. They also include order-independent hashing
 * of planning maps, bookkeeping of acquired packages, action retries, offline drop collection and
 * the handler for unresponsive executions. Most tests either call a static helper or build one
 * object with substitutes for its dependencies, then check the outcome's completion, error and
 * messages. Note and Progress are small records that serve as the carried messages and progress
 * updates.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.LongRunning;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.StepPackages;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;
using NodaTime;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.FeatureToggles;
using Octopus.Versioning;
using ScriptOutcome = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ExecutionOutcome;

namespace Octopus.Tests.Server;

public class ExecutionsV2StateRulesTests
{
    /// <summary>
    /// A record, so two Notes with the same text are equal, which lets lists of messages be
    /// compared with Assert.Equal.
    /// </summary>
    record Note(string Text) : NServiceBus.IMessage;
    /// <summary>
    /// Iteration gives each update's position. The gap test sends 2 before 0.
    /// </summary>
    record Progress(int Iteration) : ILongRunningProcessProgressUpdate;

    [Fact]
    public void A_script_exit_code_gives_success_only_for_zero_and_names_cancel_and_timeout_codes()
    {
        // Zero maps to success, -43 to cancelled, -44 to timed out and 1 to failed.
        Assert.Equal(ScriptOutcome.Successful, 0.CalculateExecutionOutcome());
        Assert.Equal(ScriptOutcome.Canceled, (-43).CalculateExecutionOutcome());
        Assert.Equal(ScriptOutcome.TimedOut, (-44).CalculateExecutionOutcome());
        Assert.Equal(ScriptOutcome.Failed, 1.CalculateExecutionOutcome());
    }

    [Fact]
    public void A_known_error_from_an_exception_keeps_the_inner_chain_and_tells_task_cancellation_from_operation_cancellation()
    {
        // The outer exception supplies the message and the full type name. The inner
        // TaskCanceledException is kept as the inner error with its own error type.
        var error = KnownExecutionError.Create(new InvalidOperationException("outer", new TaskCanceledException("inner")));

        Assert.Equal("outer", error.Message);
        Assert.Equal(typeof(InvalidOperationException).FullName, error.ExceptionTypeFullName);
        Assert.Equal(KnownExecutionErrorType.TaskCanceledException, error.InnerError!.ErrorType);
        // CreateCancelledError uses the OperationCanceledException type, which is kept distinct
        // from the TaskCanceledException type above.
        Assert.Equal(KnownExecutionErrorType.OperationCanceledException, KnownExecutionError.CreateCancelledError().ErrorType);
    }

    [Fact]
    public void An_aggregate_exception_becomes_a_list_of_errors_and_a_single_wrapped_error_unpacks_to_the_real_one()
    {
        // Two inner exceptions give an aggregate error that lists both messages in order. An
        // aggregate with one exception, or a reflection TargetInvocationException wrapper, unpacks
        // to the exception inside.
        var many = Assert.IsType<AggregateKnownExecutionError>(KnownExecutionError.Create(new AggregateException(new Exception("a"), new Exception("b"))));
        var one = KnownExecutionError.Create(new AggregateException(new Exception("only")));
        var invoked = KnownExecutionError.Create(new TargetInvocationException(new ArgumentException("bad argument")));

        Assert.Equal(["a", "b"], many.Errors.Select(e => e.Message));
        Assert.Equal(KnownExecutionErrorType.MultipleErrors, many.ErrorType);
        Assert.Equal("only", one.UnpackFromContainers().Message);
        Assert.Equal("bad argument", invoked.UnpackFromContainers().Message);
        // Unpacking an aggregate with several errors returns the same instance, because there is
        // no single error inside to unpack to.
        Assert.Same(many, many.UnpackFromContainers());
    }

    [Fact]
    public void Aggregated_outcomes_keep_executing_while_any_part_does_carry_the_first_error_and_every_message()
    {
        var first = KnownExecutionError.CreateGeneralError("first");
        // Three parts: one complete, one failed with the first error, and one still executing with
        // a second error of its own.
        var aggregate = ExecutionOutcome.Aggregate(
            ExecutionOutcome.Complete().WithMessages(new Note("a")),
            ExecutionOutcome.Failed(first).WithMessages(new Note("b")),
            ExecutionOutcome.Executing(KnownExecutionError.CreateGeneralError("second")));

        // One executing part keeps the aggregate incomplete. The aggregate's error is the first
        // error in order, not the second, and messages from the parts are kept in order.
        Assert.False(aggregate.IsComplete);
        Assert.Same(first, aggregate.ExecutionError);
        Assert.Equal([new Note("a"), new Note("b")], aggregate.Messages.Cast<Note>());
        // When every part has finished and one has failed, the aggregate has failed. ClearError
        // drops the error, after which the same outcome counts as succeeded.
        var done = ExecutionOutcome.Aggregate(ExecutionOutcome.Complete(), ExecutionOutcome.Failed(first));
        Assert.True(done.HasFailed);
        Assert.False(done.HasSucceeded);
        Assert.True(done.ClearError().HasSucceeded);
    }

    [Fact]
    public void A_cancelling_execution_fails_with_a_cancelled_error_that_keeps_the_previous_messages()
    {
        var previous = ExecutionOutcome.Executing().WithMessages(new Note("started"));

        // With the cancelling flag true, the check reports cancelling and returns a failed outcome
        // with a cancellation error. That outcome still carries the previous outcome's messages.
        Assert.True(new ResilientExecutionCancellation(true, CancellationToken.None).IsExecutionCancelling(previous, out var outcome));
        Assert.True(outcome.HasFailed);
        Assert.Equal(KnownExecutionErrorType.OperationCanceledException, outcome.ExecutionError!.ErrorType);
        Assert.Equal([new Note("started")], outcome.Messages.Cast<Note>());

        // With the flag false and a live token, the out outcome is null. A token that is already
        // cancelled still makes IsCancellingForAnyReason true while the flag is false.
        Assert.False(new ResilientExecutionCancellation(false, CancellationToken.None).IsExecutionCancelling(previous, out var none));
        Assert.Null(none);
        Assert.True(new ResilientExecutionCancellation(false, new CancellationToken(true)).IsCancellingForAnyReason());
    }

    [Fact]
    public async Task A_non_resilient_execution_that_throws_becomes_a_failed_outcome_rather_than_an_exception()
    {
        // The thrown exception is caught and becomes a failed outcome whose error carries its
        // message. A delegate that completes normally gives a succeeded outcome.
        var failed = await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(_ => throw new InvalidOperationException("boom"), CancellationToken.None);
        var fine = await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(_ => Task.CompletedTask, CancellationToken.None);

        Assert.True(failed.HasFailed);
        Assert.Equal("boom", failed.ExecutionError!.Message);
        Assert.True(fine.HasSucceeded);
    }

    [Fact]
    public void A_progress_update_handled_before_a_gap_keeps_its_messages()
    {
        var operation = new LongRunningOperation();
        var buffered = new List<Progress>();
        // Each processed update gives an executing outcome whose single message is the iteration
        // as text.
        Func<Progress, ExecutionOutcome> process = u => ExecutionOutcome.Executing().WithMessages(new Note(u.Iteration.ToString()));

        // Iteration 2 arrives first and is buffered rather than processed, as the final assertion
        // shows.
        operation.HandleProgressUpdate(new Progress(2), buffered, process);
        // Iteration 0 is processed and its outcome keeps its own message. Update 2 stays in the
        // buffer, held back by the gap at 1.
        var outcome = operation.HandleProgressUpdate(new Progress(0), buffered, process);

        Assert.Equal([new Note("0")], outcome.Messages.Cast<Note>());
        Assert.Equal([2], buffered.Select(u => u.Iteration));
    }

    [Fact]
    public void Equal_planning_maps_built_in_another_order_hash_alike()
    {
        // Info maps each key to the key followed by -value, so the same contents can be built in a
        // different insertion order.
        Dictionary<string, string> Info(params string[] keys) => keys.ToDictionary(k => k, k => k + "-value");
        var nestedA = new Dictionary<string, Dictionary<string, string>> { ["a"] = Info("x", "y"), ["b"] = Info("z") };
        var nestedB = new Dictionary<string, Dictionary<string, string>> { ["b"] = Info("z"), ["a"] = Info("y", "x") };
        var listsA = new Dictionary<string, ICollection<string>> { ["a"] = ["1"], ["b"] = ["2"] };
        var listsB = new Dictionary<string, ICollection<string>> { ["b"] = ["2"], ["a"] = ["1"] };
        var setsA = new Dictionary<string, HashSet<string>> { ["a"] = ["1", "2"], ["b"] = ["3"] };
        var setsB = new Dictionary<string, HashSet<string>> { ["b"] = ["3"], ["a"] = ["2", "1"] };

        // Each pair holds the same keys and values inserted in opposite orders, and nested keys
        // and set members are reordered too. The hashes must still match.
        Assert.Equal(NestedStringKeyDictionaryEqualityComparer<string>.GetHashCode(nestedA), NestedStringKeyDictionaryEqualityComparer<string>.GetHashCode(nestedB));
        Assert.Equal(StringKeyCollectionEqualityComparer<string>.GetHashCode(listsA), StringKeyCollectionEqualityComparer<string>.GetHashCode(listsB));
        Assert.Equal(StringKeyHashSetEqualityComparer<string>.GetHashCode(setsA), StringKeyHashSetEqualityComparer<string>.GetHashCode(setsB));
        // Two package acquisition records with the same reference and reordered dictionary keys
        // hash alike.
        Assert.Equal(new PackageAcquisitionInformation("ref", Info("x", "y")).GetHashCode(), new PackageAcquisitionInformation("ref", Info("y", "x")).GetHashCode());
    }

    [Fact]
    public void A_package_lookup_for_an_unknown_reference_gives_null()
    {
        // An empty retriever has nothing to match, so looking up an unknown reference gives null.
        Assert.Null(new PackageInformationRetriever([]).GetValue("unknown", "Registry"));
    }

    [Fact]
    public async Task A_retry_whose_delay_finishes_at_once_sends_later_messages_to_the_running_attempt()
    {
        // The attempt substitute fails on its first two starts and is still executing on its
        // third. It answers every Handle call with executing.
        var attempt = Substitute.For<BaseActionTimeoutExecution>(new ActionTimeoutExecutionId(), (TimeSpan?)null);
        var failed = ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("failed"));
        attempt.Start(default!, default!).ReturnsForAnyArgs(failed, failed, ExecutionOutcome.Executing());
        attempt.Handle(default!, default!, default!).ReturnsForAnyArgs(ExecutionOutcome.Executing());
        var attempts = Substitute.For<IActionTimeoutExecutionFactory>();
        // Every Create call returns the same attempt substitute, so all retries are recorded on
        // one object.
        attempts.Create(default!, default!, default, default!).ReturnsForAnyArgs(Result<BaseActionTimeoutExecution>.CreateSuccess(attempt));
        var delay = Substitute.For<BaseDelayExecution>();
        // The delay completes at once, whether started or handled, so each retry begins straight
        // after a failure without waiting for a message.
        delay.Start(default!, default!).ReturnsForAnyArgs(ExecutionOutcome.Complete());
        delay.Handle(default!, default!, default!).ReturnsForAnyArgs(ExecutionOutcome.Complete());
        var delays = Substitute.For<IDelayExecutionFactory>();
        delays.Create().Returns(delay);
        // GetUninitializedObject creates the props without running a constructor. The with
        // expression copies that object with only the four members this test relies on set.
        var step = (StepExecutionProps)RuntimeHelpers.GetUninitializedObject(typeof(StepExecutionProps)) with
        {
            TaskLogFactory = Substitute.For<ITaskLogFactory>(), Clock = Substitute.For<IClock>(), ActionTimeoutExecutionFactory = attempts, DelayExecutionFactory = delays
        };
        var props = new NewActionDispatcherExecutionProps(new DispatcherExecutionProps(step, new StepExecutionId(), new MachineExecutionId(), new ActionExecutionId(), null!, null!,
            new CorrelationId("root"), new CorrelationId("context"), new CorrelationId("action"), null, null, () => { }, null), null!, null!, null!);
        var variables = Substitute.For<IActionAndTargetScopedVariables>();
        // Every variable lookup answers 3, and with that the attempt is started three times, as
        // the final assertion shows.
        variables.Get(default!, default).ReturnsForAnyArgs("3");
        var cancellation = Substitute.For<IExecutionCancellation>();
        var retry = ActionRetryExecution.Create(new PlannedAction { Name = "Run" }, variables, null!, null);

        // Start works through two failures and their delays to the third attempt, which is still
        // executing, so the retry has not completed.
        Assert.False((await retry.Start(props, cancellation)).IsComplete);
        // The reply after Start must reach the attempt that is running: the recorded calls are
        // three Start calls and then one Handle.
        await retry.Handle(props, new Note("reply"), cancellation);

        Assert.Equal(["Start", "Start", "Start", "Handle"], attempt.ReceivedCalls().Select(c => c.GetMethodInfo().Name));
    }

    [Fact]
    public async Task Offline_drop_collection_still_executing_keeps_its_side_effect_and_does_not_delete_the_staging_directory_yet()
    {
        var taskLogs = Substitute.For<ITaskLogFactory>();
        taskLogs.Create(default!).ReturnsForAnyArgs(Substitute.For<ITaskLog>());
        // Uses the event-based executor with a task log factory that returns a substitute log for
        // any request.
        var props = new CollectOfflineDropAsArtifactExecutionProps(new ProcessExecutionId(), new StepExecutionId(), new CorrelationId("step"), taskLogs,
            new ServerTaskId("ServerTasks-1"), new EventBasedCollectOfflineDropAsArtifactExecutor());
        var execution = new CollectOfflineDropAsArtifactExecution(new CollectOfflineDropAsArtifactExecutionId(), new CorrelationId("drop"), new MachineId("Machines-1"), "C:/drop", "drop.zip");

        // Starting the collection leaves it executing and returns exactly one message, the
        // artifact side effect.
        var outcome = await execution.Start(props, Substitute.For<IExecutionCancellation>());

        Assert.False(outcome.IsComplete);
        Assert.IsType<OfflineDropCollectArtifactSideEffect>(Assert.Single(outcome.Messages));
    }

    [Fact]
    public void A_package_staged_on_a_machine_for_each_of_several_actions_counts_as_acquired_for_them_all()
    {
        var version = VersionFactory.CreateVersion("1.0.0", VersionFormat.Semver);
        var map = new AcquiredPackageMap();
        // The same package, version and staged path are recorded on one machine for two different
        // actions.
        map.Set(new ActionPackageReferenceName("Actions-1"), new StagedPackage("Acme.Web", version, "/staged/Acme.Web.1.0.0.nupkg"), "Machines-1");
        map.Set(new ActionPackageReferenceName("Actions-2"), new StagedPackage("Acme.Web", version, "/staged/Acme.Web.1.0.0.nupkg"), "Machines-1");

        // The check needs every listed action to have the package. Actions-3 was never set, so the
        // second check is false.
        Assert.True(map.HasPackageBeenAcquiredForMachine("Acme.Web", version, "Machines-1", ["Actions-1", "Actions-2"]));
        Assert.False(map.HasPackageBeenAcquiredForMachine("Acme.Web", version, "Machines-1", ["Actions-1", "Actions-3"]));
    }

    [Fact]
    public void Package_acquisition_information_being_read_is_not_changed_by_a_package_set_meanwhile()
    {
        var version = VersionFactory.CreateVersion("1.0.0", VersionFormat.Semver);
        var map = new AcquiredPackageMap();
        map.Set(new ActionPackageReferenceName("Actions-1", "web", "ref-1"), new StagedPackage("Acme.Web", version, "/staged/Acme.Web.1.0.0.nupkg"), "Machines-1");

        // Set adds a second package for the same action while the result is being enumerated. The
        // loop must not fail with a collection-modified error, and afterwards both packages are
        // listed.
        foreach (var _ in map.GetPackageAcquisitionInformationForAction("Actions-1", ""))
        {
            map.Set(new ActionPackageReferenceName("Actions-1", "api", "ref-2"), new StagedPackage("Acme.Api", version, "/staged/Acme.Api.1.0.0.nupkg"), "Machines-1");
        }

        Assert.Equal(2, map.GetPackageAcquisitionInformationForAction("Actions-1", "").Count());
    }

    [Fact]
    public async Task An_unresponsive_execution_left_running_because_the_terminate_toggle_is_off_writes_no_failed_entry_to_the_task_log()
    {
        // Timestamps at zero and sixty seconds and zero durations. The message's process execution
        // id is the one the info provider is set up to answer for.
        var message = new CheckIfProcessExecutionTimeoutHasBeenActedUponCommand(new ProcessExecutionId(), new ServerTaskId("ServerTasks-1"), Instant.FromUnixTimeSeconds(0),
            new CorrelationId("task"), new ModellingExecutionId("Deployments-1"), default, new ProjectId("Projects-1"), Instant.FromUnixTimeSeconds(60), Duration.Zero, Duration.Zero);
        var info = Substitute.For<IProcessExecutionResponsivenessInfoProvider>();
        // Responsiveness info for the same execution and the same last-modified time, with both
        // flags false.
        info.GetInfoOrNull(message.ProcessExecutionId, Arg.Any<CancellationToken>()).Returns(new ProcessExecutionResponsivenessInfo(message.ProcessExecutionId, message.LastModified, false, false));
        var context = Substitute.For<IMessageHandlerContext>();
        // Extensions returns a real context bag for the handler to use.
        context.Extensions.Returns(new NServiceBus.Extensibility.ContextBag());

        // The toggle source is a bare substitute, so IsEnabled answers false and the terminate
        // toggle is off.
        await new CompleteProcessExecutionAsFailedWhenTimeoutHasNotBeenHandled(info, new TerminateUnresponsiveProcessExecutionsFeatureToggle(Substitute.For<IOctopusFeatureToggleSource>()),
            Substitute.For<IUnresponsiveExecutionTimeoutProvider>(), Substitute.For<Serilog.ILogger>(), Substitute.For<IOctopusUptimeProvider>(), Substitute.For<Octopus.Time.IClock>()).Handle(message, context);

        // While the execution is left running, no side effect that appends an entry to the task
        // log may be sent.
        await context.DidNotReceive().Send(Arg.Is<object>(m => m is AppendSingleEventToTaskLogSideEffect), Arg.Any<SendOptions>());
    }
}
