/*
 * Records the most recent handshake failure per machine Id and uses it to describe machines that
 * have no Squid yet. As a distribution channel it does nothing on start, stop or configure.
 * Removing a machine, or a successful handshake, discards the machine's stored error. Only
 * machines without a Squid get a status from it, so other channels answer for the rest.
 */
using System;
using System.Collections.Concurrent;
using Octopus.Platform.Documents.Model.Environments;
using CalvaDor.Communications.Handshaking;
using Pipefish.Transport;

namespace CalvaDor.Communications
{
    class HandshakeError
    {
        private readonly DateTimeOffset occurredAt;
        private readonly Exception error;

        public HandshakeError(DateTimeOffset occurredAt, Exception error)
        {
            this.occurredAt = occurredAt;
            this.error = error;
        }

        public DateTimeOffset OccurredAt { get { return occurredAt; } }
        public Exception Error { get { return error; } }
    }

    public class HandshakeErrorCollector : IDistributionChannel, IHandshakeErrorCollector
    {
        /// <summary>
        /// Keyed by machine Id with the default, case-sensitive string comparison; holds at most
        /// one entry per machine, the latest error.
        /// </summary>
        readonly ConcurrentDictionary<string, HandshakeError> errorsByMachineId = new ConcurrentDictionary<string, HandshakeError>();

        public void ConfigureMachine(Machine machine)
        {
            
        }

        public void RemoveMachine(Machine machine)
        {
            HandshakeError error;
            errorsByMachineId.TryRemove(machine.Id, out error);
        }

        public void Start()
        {
            
        }

        public void Stop()
        {
            
        }

        public bool TryGetConnectionStatus(Machine machine, out ConnectionStatus status)
        {
            // Returns true for every machine without a Squid, attaching the last error and its
            // time when one is stored.
            if (machine.Squid == null)
            {
                HandshakeError error;
                if (errorsByMachineId.TryGetValue(machine.Id, out error))
                {
                    status = new ConnectionStatus("None", "The machine has not completed a post-configuration handshake, so communication is not yet established.", lastError: error.Error, errorAt: error.OccurredAt);
                }
                else
                {
                    status = new ConnectionStatus("None", "The machine has not completed a post-configuration handshake, so communication is not yet established.");
                }
                return true;
            }

            status = null;
            return false;
        }

        public void OnHandshakeError(Machine machine, Exception error)
        {
            if (machine == null) throw new ArgumentNullException("machine");
            if (error == null) throw new ArgumentNullException("error");

            var he = new HandshakeError(DateTimeOffset.Now, error);
            // A later error replaces the earlier one, so only the newest failure and its local
            // timestamp are reported.
            errorsByMachineId.AddOrUpdate(machine.Id, he, (id, e) => he);
        }

        public void OnHandshakeSuccess(Machine machine)
        {
            if (machine == null) throw new ArgumentNullException("machine");

            HandshakeError error;
            // Clearing the entry makes the status fall back to the plain message while the machine
            // still has no Squid.
            errorsByMachineId.TryRemove(machine.Id, out error);
        }
    }
}
