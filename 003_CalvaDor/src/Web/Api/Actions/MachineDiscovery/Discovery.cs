/*
 * Probes a remote machine for its identity without logging in, and wraps the result in a
 * DiscoveryDetails that exposes the endpoint and its communication style. SSH discovery opens a
 * connection, captures the server's host-key fingerprint in the HostKeyReceived handler and then
 * rejects the key, so the handshake stops before authentication. Tentacle discovery asks the
 * Halibut runtime to contact an https endpoint and reports the remote certificate thumbprint. Both
 * wrap their findings in an endpoint resource, either SSH or listening tentacle.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Octopus.Diagnostics;
using CalvaDor.Web.Api.Actions.MachineDiscovery;
using Halibut;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;

namespace CalvaDor.Web.Api.Actions.MachineDiscovery
{
    class DiscoveryDetails
    {
        readonly EndpointResource endpoint;

        public DiscoveryDetails(EndpointResource endpoint)
        {
            this.endpoint = endpoint;
        }

        public CommunicationStyle CommunicationStyle => endpoint.CommunicationStyle;
        public EndpointResource Endpoint => endpoint;
    }

    class SshEndpointDiscovery
    {
        public DiscoveryDetails Discover(string host, int port)
        {
            using (var client = new SshClient(ConnectionInfo(host, port)))
            {
                string fingerprint = null;
                var signal = new ManualResetEvent(false);
                client.HostKeyReceived += (sender, args2) =>
                {
                    // Refusing to trust the key ends the handshake after the fingerprint has been
                    // recorded, so no credentials are ever exchanged.
                    args2.CanTrust = false;
                    // Each fingerprint byte becomes two lowercase hex digits joined by colons; for
                    // example, bytes 0x0A and 0xFF give "0a:ff".
                    fingerprint = string.Join(":", args2.FingerPrint.Select(b => b.ToString("x2")));
                    signal.Set();
                };

                try
                {
                    client.Connect();
                    // Waits up to 30 seconds for the host-key handler; on timeout the fingerprint
                    // stays null and the check below throws.
                    signal.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (SocketException soex)
                {
                    // Network-level failures such as refused connections or unknown hosts are
                    // reported as a controlled failure carrying the socket message.
                    throw new ControlledFailureException("Unable to connect. " + soex.Message, soex);
                }
                catch (SshConnectionException sshex)
                {
                    // A key-exchange failure follows from rejecting the host key, so it is
                    // swallowed and the captured fingerprint is used; any other disconnect reason
                    // propagates unchanged.
                    if (sshex.DisconnectReason != DisconnectReason.KeyExchangeFailed)
                        throw;
                }

                // Null here means the host-key handler never ran, for example because the wait
                // timed out.
                if (fingerprint == null)
                {
                    throw new ControlledFailureException("Unable to obtain endpoint fingerprint. Please try enter details manually.");
                }

                return new DiscoveryDetails(new SshEndpointResource
                {
                    Fingerprint = fingerprint,
                    Host = host,
                    Port = port
                });
            }
        }

        ConnectionInfo ConnectionInfo(string host, int port)
        {
            // The prompt handler throws, so if the server ever gets as far as an authentication
            // prompt, discovery fails instead of answering it.
            var authenticationMethod = new KeyboardInteractiveAuthenticationMethod("bralelor");
            authenticationMethod.AuthenticationPrompt += AuthenticationPrompt;
            return new ConnectionInfo(host, port, "bralelor", authenticationMethod);
        }

        void AuthenticationPrompt(object sender, AuthenticationPromptEventArgs e)
        {
            throw new Exception("Authentication of endopint should not be taking place.");
        }
    }

    class TentacleDiscovery
    {
        readonly HalibutRuntime halibut;
        readonly ILog log = Log.Octopus();

        public TentacleDiscovery(HalibutRuntime halibut)
        {
            this.halibut = halibut;
        }

        public DiscoveryDetails Discover(string host, int port, ProxyDetails proxy)
        {
            var uri = $"https://{host}:{port}";
            log.Verbose("Discovering tentacle at " + uri);

            // No expected thumbprint is supplied, because the remote thumbprint is the value being
            // discovered.
            var endpoint = new ServiceEndPoint(new Uri(uri), null, proxy);
            var info = halibut.Discover(endpoint);

            return new DiscoveryDetails(new ListeningTentacleEndpointResource
            {
                Thumbprint = info.RemoteThumbprint,
                Uri = uri
            });
        }
    }
}
