/*
 * Wraps an SSH connection failure, prefixing its message with fixed text and keeping it as the
 * inner exception.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class SshEndpointConnectionException : Exception
    {
        public SshEndpointConnectionException(Exception ex) : this(ex?.Message, ex) { }

        public SshEndpointConnectionException(string message, Exception innerException)
            : base("Could not connect to SSH endpoint: " + message, innerException)
        {
        }
    }
}
