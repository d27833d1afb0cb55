/*
 * Builds and connects SFTP and SSH clients for one endpoint and account, using the SSH.NET
 * library. Both public entry points go through one generic helper. That helper validates the
 * endpoint, builds connection info from the account type (password or key pair) and any configured
 * proxy, checks the server's host key against the expected fingerprint during the handshake, and
 * connects. If connecting fails, the client is disposed and the error is rethrown as an endpoint
 * connection exception, with clearer messages for two name-resolution failures. Every call returns
 * a new client.
 */
using System;
using System.IO;
using System.Linq;
using Halibut;
using Halibut.Transport.Proxy;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Octopus.Worker.Ssh.Connectivity
{
    public class SshClientFactory
    {
        /// <summary>
        /// Expected to be a username/password account or an SSH key pair account. Any other type
        /// leaves the username and authentication methods null in GetConnectionInfo.
        /// </summary>
        readonly Account account;
        readonly ILog log = Log.Octopus();

        public SshClientFactory(SshEndpoint endpoint, Account account)
        {
            Endpoint = endpoint;
            this.account = account;
        }

        public SshEndpoint Endpoint { get; }

        /// <summary>
        /// Runs before every connection attempt, so a missing host, fingerprint or account fails
        /// before any network work starts.
        /// </summary>
        void ValidateEndpoint()
        {
            if (Endpoint == null)
                throw new ArgumentNullException("endpoint");

            if (string.IsNullOrEmpty(Endpoint.Host))
                throw new ArgumentException("The host must be specified.");

            if (string.IsNullOrEmpty(Endpoint.Fingerprint))
                throw new ArgumentException("The remote host's fingerprint must be specified.");

            if (account == null)
                throw new ArgumentNullException("account");
        }

        public virtual SftpClient EstablshSftpConnection()
        {
            log.Verbose("Establishing SFTP connection...");

            var client = EstablishConnection(connInfo =>
            {
                var sftp = new SftpClient(connInfo);
                // Sends a keep-alive message every 30 seconds while the client stays connected.
                sftp.KeepAliveInterval = TimeSpan.FromSeconds(30);
                return sftp;
            });

            log.Verbose("SSFTP connection established");
            return client;
        }

        public virtual SshClient EstablshSshConnection()
        {
            log.Verbose("Establishing SSH connection...");

            var client = EstablishConnection(connInfo =>
            {
                var ssh = new SshClient(connInfo);
                ssh.KeepAliveInterval = TimeSpan.FromSeconds(30);
                return ssh;
            });

            log.Verbose("SSH connection established");
            return client;
        }

        /// <summary>
        /// Generic over the client type so that SFTP and SSH share the same validation, host key
        /// check, error logging and failure handling. The delegate only constructs and configures
        /// the client.
        /// </summary>
        TClient EstablishConnection<TClient>(Func<ConnectionInfo, TClient> clientConstrutor) where TClient : BaseClient
        {
            ValidateEndpoint();

            var connectionInfo = GetConnectionInfo();
            var client = clientConstrutor(connectionInfo);

            // The handlers are attached before Connect so the host key check runs during the
            // handshake. An exception thrown by ValidateFingerprint there fails Connect and is
            // handled by the catch below.
            client.HostKeyReceived += (sender, args) => ValidateFingerprint(args, Endpoint.Fingerprint);
            // Errors the client raises through this event are only logged, not rethrown.
            client.ErrorOccurred += (sender, args) => log.Error(args.Exception, "An error occurred.");

           
            try
            {
                client.Connect();
                return client;
            }
            catch (Exception ex)
            {
                // A failure during disposal is logged and swallowed, so the caller receives the
                // original connect error rather than a teardown error.
                try
                {
                    client.Dispose();
                }
                catch (Exception disposeEx)
                {
                    log.Verbose(disposeEx, "Failed to dispose SSH Client during teardown");
                }

                // The exception message text picks the wording. A DNS failure for the proxy host
                // names the proxy host, and an unknown SSH host names the server host. Any other
                // failure is wrapped without an extra message.
                if (ex.Message.Contains("did not receive a response from an authoritative server"))
                {
                    throw new SshEndpointConnectionException($"Could not resolve the hostname for the proxy server ({connectionInfo.ProxyHost}), check that it is valid and can be resolved from the Calvador", ex);
                }
                
                if (ex.Message.Contains("No such host is known"))
                {
                    throw new SshEndpointConnectionException($"Could not resolve the hostname for the SSH server ({connectionInfo.Host}), check that it is valid and can be resolved from the Calvador", ex);
                }
                
                throw new SshEndpointConnectionException(ex);
            }
        }

        /// <summary>
        /// Formats the presented fingerprint as two-digit lowercase hex bytes joined by colons. For
        /// example, bytes 0x1A and 0xFF become "1a:ff". It then compares the result to the
        /// configured value ignoring case, so an uppercase configured fingerprint still matches. A
        /// null fingerprint is refused outright.
        /// </summary>
        void ValidateFingerprint(HostKeyEventArgs args, string expectedFingerprint)
        {
            if (args.FingerPrint == null)
                throw new SshException("The remote host is unauthenticated.");

            var fpString = string.Join(":", args.FingerPrint.Select(b => b.ToString("x2")));

            if (!fpString.Equals(expectedFingerprint, StringComparison.InvariantCultureIgnoreCase))
                throw new SshException($"The remote host's fingerprint {fpString} (presented as '{args.HostKeyName}') does not match the expected fingerprint {expectedFingerprint}");
        }

        ConnectionInfo GetConnectionInfo()
        {
            // These stay null if the account is neither of the two supported types, and they are
            // passed on as null.
            AuthenticationMethod[] authMethods = null;
            string username = null;

            var unPwAccount = account as UsernamePasswordAccount;
            if (unPwAccount != null)
            {
                authMethods = GetPasswordAuthentication(unPwAccount);
                username = unPwAccount.Username;
            }

            var skpAccount = account as SshKeyPairAccount;
            if (skpAccount != null)
            {
                authMethods = GetPrivateKeyAuthentication(skpAccount);
                username = skpAccount.Username;
            }

            // A proxy id with no loaded proxy is an error. A loaded proxy whose type maps to None
            // falls through to the direct connection below.
            if (!string.IsNullOrEmpty(Endpoint.ProxyId))
            {
                if (Endpoint.Proxy == null)
                {
                    throw new SshException($"A proxy was specified as required to connect to this endpoint however none were loaded from the database");
                }
                var proxyType = MapProxyType(Endpoint.Proxy.ProxyType);
                if (proxyType != Renci.SshNet.ProxyTypes.None)
                {
                    return new ConnectionInfo(
                        Endpoint.Host, Endpoint.Port, username, proxyType, Endpoint.Proxy.Host, Endpoint.Proxy.Port,
                        Endpoint.Proxy.Username, Endpoint.Proxy.Password, authMethods);
                }
            }

            return new ConnectionInfo(Endpoint.Host, Endpoint.Port, username, authMethods);
        }

        /// <summary>
        /// Translates the stored proxy type into the library's enum. Any value not listed in the
        /// switch throws.
        /// </summary>
        private static Renci.SshNet.ProxyTypes MapProxyType(ProxyType octopusProxyType)
        {
            switch (octopusProxyType)
            {
                case ProxyType.Http:
                    return Renci.SshNet.ProxyTypes.Http;
                
                case ProxyType.Socks4:
                    return Renci.SshNet.ProxyTypes.Socks4;
                case ProxyType.Socks5:
                    return Renci.SshNet.ProxyTypes.Socks5;
                case ProxyType.None:
                    return Renci.SshNet.ProxyTypes.None;
            }

            throw new SshException($"Unable to support proxy type `{octopusProxyType}` on ssh connections");
        }

        static AuthenticationMethod[] GetPrivateKeyAuthentication(SshKeyPairAccount sshKeyPairAccount)
        {
            // The stored private key is Base64 text, decoded here into an in-memory stream.
            var stream = new MemoryStream(Convert.FromBase64String(sshKeyPairAccount.PrivateKeyFile));

            // The passphrase overload is used only when a passphrase is set, so an empty
            // passphrase means the key is opened without one.
            var keyFile = string.IsNullOrEmpty(sshKeyPairAccount.PrivateKeyPassphrase)
                ? new PrivateKeyFile(stream)
                : new PrivateKeyFile(stream, sshKeyPairAccount.PrivateKeyPassphrase);

            return new[]
            {
                new PrivateKeyAuthenticationMethod(sshKeyPairAccount.Username, keyFile)
            };
        }

        static AuthenticationMethod[] GetPasswordAuthentication(UsernamePasswordAccount usernamePasswordAccount)
        {
            // An empty password is rejected while connection info is being built, before any
            // connection attempt.
            if (string.IsNullOrEmpty(usernamePasswordAccount.Password))
                throw new ArgumentException("If no private key is specified, a password must be set.");

            var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(usernamePasswordAccount.Username);

            keyboardInteractive.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    // Answers only prompts that read "Password:" after trailing spaces are
                    // trimmed, ignoring case. Other prompts are left unanswered.
                    if (prompt.Request.TrimEnd(' ').Equals("Password:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        prompt.Response = usernamePasswordAccount.Password;
                    }
                }
            };

            // Keyboard-interactive is listed before plain password, so both methods are offered to
            // the server with the same credentials.
            return new
            AuthenticationMethod[]
            {
                keyboardInteractive,
                new PasswordAuthenticationMethod(usernamePasswordAccount.Username, usernamePasswordAccount.Password)
            };
        }
    }
}
