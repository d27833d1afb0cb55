/*
 * Treats an exception as an SSH communication error when it is an SSH.NET SshException, including
 * subclasses, or an SshEndpointConnectionException.
 */
using Octopus.Core.Orchestration.Targets.Ssh;
using Renci.SshNet.Common;

namespace CalvaDor.Orchestration.Targets.Ssh.Observability;

public static class SshExceptionsClassifierExtensionMethods
{
    public static bool IsSshCommunicationError(this Exception e) =>
        e is SshException or SshEndpointConnectionException;
}
