/*
 * Exception for a failed SSH endpoint connection; the message puts "Could not connect to SSH
 * endpoint:" before the cause, and a null inner exception leaves the cause blank.
 */
using System;
using Octopus.Time;

namespace Octopus.Worker.Ssh
{
    public class SshEndpointConnectionException : Exception
    {
        public SshEndpointConnectionException(Exception ex) : this(ex != null ? ex.Message : null, ex)
        {
        }

        public SshEndpointConnectionException(string message, Exception innerException) : base(string.Format("Could not connect to SSH endpoint: {0}", message), innerException)
        {
        }
    }
}
