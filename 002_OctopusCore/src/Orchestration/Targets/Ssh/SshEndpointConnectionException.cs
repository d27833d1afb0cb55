/*
 * Represents a failure to connect to an SSH endpoint, with a fixed prefix added to the front of
 * the message.
 */
namespace Octopus.Core.Orchestration.Targets.Ssh
{
    public class SshEndpointConnectionException : Exception
    {
        /// <summary>
        /// When the exception is null, the message becomes the prefix text followed by nothing.
        /// </summary>
        public SshEndpointConnectionException(Exception? ex) : this(ex?.Message, ex)
        {
        }

        public SshEndpointConnectionException(string? message, Exception? innerException) : base("Could not connect to SSH endpoint: " + message, innerException)
        {
        }
    }
}
