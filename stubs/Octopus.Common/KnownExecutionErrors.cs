// Stand-in for the Octopus.Common message contracts (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Common.MessageContracts.ServiceBus;

/// <summary>
/// The kinds of error an execution can end with. The names are what is stored (enums are kept as
/// strings), so a name must not change.
/// </summary>
public enum KnownExecutionErrorType
{
    Unknown,
    General,
    GeneralError,
    GeneralExceptionError,
    KnownError,
    KnownDeploymentFailure,
    ActionFailedException,
    ActionProcessIncompleteExecutionError,
    ActionTimedOut,
    ActivityFailed,
    AgentCrashed,
    ClientDisconnectedError,
    ControlledActionFailed,
    ControlledFailureException,
    ForcedGuidedFailureException,
    Guidance,
    HealthCheckDisabled,
    ManualActionAbortedException,
    MultipleErrors,
    ObjectDisposedException,
    OperationCanceledException,
    RpcError,
    Skip,
    SshTargetConnectionFailure,
    TargetInvocation,
    TargetRunningTooLongError,
    TaskCanceledException,
    TaskCancelled,
    ThreadAbortException,
    TimeoutExceededError,
    TransientTarget,
    UserCancelled,
    WorkFailedToStart,
}

/// <summary>
/// An execution error as carried in service bus messages: the message, where it came from, its
/// kind and the error it wraps (null at the innermost level).
/// </summary>
public record KnownExecutionErrorDto(
    string Message,
    string? StackTrace,
    string? ExceptionTypeFullName,
    string? OriginalErrorAsString,
    KnownExecutionErrorType ErrorType,
    KnownExecutionErrorDto? InnerError);
