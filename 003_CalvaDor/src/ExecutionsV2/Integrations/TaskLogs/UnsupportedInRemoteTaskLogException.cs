/*
 * Signals a task log operation RemoteTaskLog cannot perform, raised as a controlled failure with a
 * fixed message.
 */
using Octopus.Shared;

namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

public class UnsupportedInRemoteTaskLogException : ControlledFailureException
{
    public UnsupportedInRemoteTaskLogException() : base("Remote task logs can only log messages, other tasks are not supported")
    {
    }
}
