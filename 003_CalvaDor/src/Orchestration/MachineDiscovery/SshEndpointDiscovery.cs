using Octopus.Core.Model.Machines;
using Octopus.Core.Resources.Endpoints;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using Octopus.Diagnostics;
using Octopus.Shared;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;

namespace CalvaDor.Orchestration.MachineDiscovery
{
    /// <summary>
    /// Connects with a throwaway keyboard-interactive login only to capture the server's host key;
    /// it never authenticates.
    /// </summary>
    class SshEndpointDiscovery
    {
        public DiscoveryDetails<SshEndpointResource> Discover(string host, int port, Proxy proxy, FingerPrintFormat fingerPrintFormat)
            => Discover(host, port, proxy, null, fingerPrintFormat);

        /// <summary>
        /// An empty or null hostKeyAlgorithmName leaves the library's default algorithm order, so
        /// the server picks which key it presents.
        /// </summary>
        public DiscoveryDetails<SshEndpointResource> Discover(string host, int port, Proxy proxy, string hostKeyAlgorithmName, FingerPrintFormat fingerPrintFormat)
        {
            var connectionInfo = ConnectionInfo(host, port, proxy);

            if (!hostKeyAlgorithmName.IsNullOrEmpty())
                connectionInfo.PrioritiseHostKeyAlgorithm(hostKeyAlgorithmName);

            using (var client = new SshClient(connectionInfo))
            {
                string? fingerprint = null;
                string? hostkeyAlgorithmName = null;
                var manualResetEvent = new ManualResetEvent(false);

                // Runs on the SSH library's thread during key exchange; the captured values are
                // read only after the wait below, and the event is what releases that wait.
                client.HostKeyReceived += (sender, args) =>
                {
                    // We should not trust the fingerprint, because no authentication is occuring
                    args.CanTrust = false;
                    // Any format other than SHA256 or MD5 leaves fingerprint null, which ends in
                    // the "Unable to obtain endpoint fingerprint" failure.
                    switch (fingerPrintFormat)
                    {
                        // With SSH-net, the SHA256 fingerprint is a base64 encoding of the hash
                        // The SSH Standard API (and classic Octopus) require the format to have "SHA256:" preceding it
                        case FingerPrintFormat.SHA256:
                            fingerprint = "SHA256:" + args.FingerPrintSHA256;
                            break;
                        case FingerPrintFormat.MD5:
                            fingerprint = args.FingerPrintMD5;
                            break;
                    }

                    hostkeyAlgorithmName = args.HostKeyName;

                    manualResetEvent.Set();
                };

                // A timed-out wait does not throw; a missing fingerprint is caught by the null
                // check after the try.
                try
                {
                    client.Connect();

                    // Some SSH servers only send the fingerprint after authentication messages
                    // - If we connect to a server using a key type it isn't configured for, SSH.net picks up the fingerprint right away
                    // - If we connect to a server and all the algorithms are supported, we don't receive the fingerprint before the connection attempt is aborted by the server
                    // If we don't have the fingerprint yet, wait up to 30 seconds for either of these occurrences
                    manualResetEvent.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    throw new ControlledFailureException("Unable to connect. " + e.Message, e);
                }
                catch (SshConnectionException e)
                {
                    // Refusing trust in the handler makes the key exchange fail, so
                    // KeyExchangeFailed is the expected path once the fingerprint has been
                    // captured; other disconnect reasons propagate.
                    if (e.DisconnectReason != DisconnectReason.KeyExchangeFailed)
                        throw;
                }

                if (fingerprint == null)
                {
                    throw new ControlledFailureException("Unable to obtain endpoint fingerprint. Please try enter details manually.");
                }

                return new DiscoveryDetails<SshEndpointResource>(new SshEndpointResource
                {
                    Fingerprint = fingerprint,
                    Host = connectionInfo.Host,
                    Port = connectionInfo.Port,
                    ProxyId = proxy?.Id,
                    HostKeyAlgorithm = hostkeyAlgorithmName
                });
            }
        }
        /// <summary>
        /// Uses the proxy settings when ParseProxy yields a host, otherwise a direct connection,
        /// both under the fixed user "octopusdeploy".
        /// </summary>
        ConnectionInfo ConnectionInfo(string host, int port, Proxy? proxy)
        {
            var (proxyHost, proxyPort, proxyType, proxyUser, proxyPassword) = SshClientFactory.ParseProxy(proxy);
            var authMethod = new KeyboardInteractiveAuthenticationMethod("octopusdeploy");
            authMethod.AuthenticationPrompt += AuthenticationPrompt;

            if (proxyHost != null)
                return new ConnectionInfo(host, port, "octopusdeploy", proxyType, proxyHost, proxyPort, proxyUser,
                    proxyPassword?.Value, authMethod);

            return new ConnectionInfo(host, port, "octopusdeploy", authMethod);
        }

        /// <summary>
        /// Throwing here aborts any prompt, so no credentials are ever sent.
        /// </summary>
        void AuthenticationPrompt(object? sender, AuthenticationPromptEventArgs e)
        {
            // Since we are just trying to fetch fingerprint, authentication should never succeed, there's no way to supply credentials anyway.
            throw new Exception("Authentication of endopint should not be taking place.");
        }
    }
}
