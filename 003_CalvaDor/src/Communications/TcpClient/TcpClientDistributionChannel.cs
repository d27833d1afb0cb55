/*
 * Sets up communication with machines the server connects out to. Each passive Tentacle that has a
 * Squid, a thumbprint and a URI gets an endpoint mapping on the shared client distributor, and the
 * returned conversation is registered with the tracker under the machine's Squid. Removal undoes
 * both steps, and connection status is read back from the distributor by Squid.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Shared.Communications.Conversations;
using Pipefish.Transport.SecureTcp.MessageExchange.Client;
using Octopus.Platform.Documents.Model.Environments;
using Pipefish;
using Pipefish.Transport;
using Pipefish.Util;

namespace CalvaDor.Communications.TcpClient
{
    public class TcpClientDistributionChannel : IDistributionChannel
    {
        readonly SecureTcpClientDistributor distributor;
        readonly ConversationTracker conversationTracker;
        readonly ICommunicationsConfiguration communicationsConfig;
        readonly CertificateLookupCache certificateCache;

        public TcpClientDistributionChannel(SecureTcpClientDistributor distributor, ConversationTracker conversationTracker, ICommunicationsConfiguration communicationsConfig, CertificateLookupCache certificateCache)
        {
            this.distributor = distributor;
            this.conversationTracker = conversationTracker;
            this.communicationsConfig = communicationsConfig;
            this.certificateCache = certificateCache;
        }

        public void ConfigureMachine(Machine machine)
        {
            // Machines of any other style, or lacking any of these three values, are skipped
            // without error and get no mapping.
            if (machine.CommunicationStyle == Octopus.Platform.Model.CommunicationStyle.TentaclePassive
                && !string.IsNullOrWhiteSpace(machine.Squid)
                && !string.IsNullOrWhiteSpace(machine.Thumbprint)
                && machine.Uri != null)
            {
                // The server's own Squid and cached certificate identify this side, while the
                // machine's thumbprint is what the remote end is expected to present.
                var conversation = distributor.AddEndpointMapping(communicationsConfig.Squid, certificateCache.Certificate, machine.Squid, machine.Thumbprint, machine.Uri, InitialPollingSequence);
                conversationTracker.Track(machine.Squid, conversation);
            }
        }

        /// <summary>
        /// Intervals handed to every new mapping: 10 s, 20 s, 1 min, 4 min, 10 min, ending with an
        /// infinite timespan.
        /// </summary>
        private static readonly IList<TimeSpan> InitialPollingSequence = new[]{TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(10), TimeoutEx.InfiniteTimeSpan};

        public void RemoveMachine(Machine machine)
        {
            distributor.RemoveEndpointMapping(machine.Squid);
            conversationTracker.StopTracking(machine.Squid);
        }

        public void Start()
        {
        }

        public void Stop()
        {
            // Start does nothing here and Stop disposes the distributor, so a stopped channel
            // keeps only a disposed distributor.
            distributor.Dispose();
        }

        public bool TryGetConnectionStatus(Machine machine, out ConnectionStatus status)
        {
            if (machine == null) throw new ArgumentNullException("machine");
            return distributor.TryGetConnectionStatus(machine.Squid, out status);
        }
    }
}
