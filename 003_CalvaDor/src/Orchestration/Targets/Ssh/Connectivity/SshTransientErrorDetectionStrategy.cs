/*
 * Decides whether an SSH-related exception is worth retrying by checking its message for known
 * connection-failure texts, such as a closed channel, a forcibly closed connection, a connection
 * timeout or a missing SSH identification string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public static class SshTransientErrorDetectionStrategy 
    {
        const string ClientNotConnectedExceptionMessge = "Client not connected.";
        const string ChannelClosedExceptionMessage = "Channel was closed.";
        const string ConnectionClosed = "An existing connection was forcibly closed by the remote host";
        const string FailedToConnect = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond";
        const string ItsNotASocket = "An operation was attempted on something that is not a socket";
        const string MissingIdentificationString = "The server response does not contain an SSH identification string";

        static readonly List<string> TransientExceptionMessages = new List<string>
        {
            ClientNotConnectedExceptionMessge,
            ChannelClosedExceptionMessage,
            ConnectionClosed,
            FailedToConnect,
            ItsNotASocket,
            MissingIdentificationString
        };

        public static bool IsTransient(Exception ex)
        {
            // The check is an ordinal, case-sensitive substring search of the top-level message
            // only, so a matching text that appears only in an inner exception does not count as
            // transient.
            return TransientExceptionMessages.Any(m => ex.Message.IndexOf(m, StringComparison.Ordinal) >= 0);
        }
    }
}
