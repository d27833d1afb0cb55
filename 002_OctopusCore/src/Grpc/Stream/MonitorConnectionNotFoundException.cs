/*
 * Exception for a Kubernetes monitor connection that could not be established. The private
 * constructor means instances come only from ForMonitorId, which puts the monitor id in the
 * message, and each instance carries a troubleshooting help link.
 */
using System;
using Octopus.Shared.Links;

namespace Octopus.Core.Grpc.Stream;

public sealed class MonitorConnectionNotFoundException : Exception
{
    MonitorConnectionNotFoundException(string message) : base(message)
    {
        HelpLink = OctoLink.Create("K8sMonitorCxnTroubleshooting");
    }

    public static MonitorConnectionNotFoundException ForMonitorId(string monitorId)
    {
        return new MonitorConnectionNotFoundException($"Failed to establish connection with Kubernetes Monitor (Monitor Id: {monitorId}).");
    }
}
