/*
 * Opens SSH and SFTP connections to one endpoint, using the account's password or private key, an
 * optional proxy and the machine policy's connect timeout. A public Establish call hands a
 * client-building lambda to EstablishConnectionWithRetry, which runs EstablishConnection under a
 * Polly retry policy. Each attempt validates the endpoint, builds a new ConnectionInfo, picks a
 * host key algorithm, builds the wrapped client and connects. During Connect the wrapper checks
 * the server's host key against the expected fingerprint. A failed attempt disposes its partly
 * built client and throws SshEndpointConnectionException. DisposableBaseClient keeps the client,
 * its ConnectionInfo and its event handlers together so they are released as one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Halibut.Transport.Proxy;
using Octopus.Diagnostics;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.Targets.Ssh;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.MachineDiscovery;
using Octopus.Core.Accounts;
using Octopus.Core.Extensions;
using Octopus.Data.Model;
using Renci.SshNet;
using Renci.SshNet.Common;
using Polly;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public class SshClientFactory
    {
        
        /// <summary>
        /// Supplies the host, port, expected fingerprint and optional host key algorithm. None of
        /// these is checked until a connection is attempted.
        /// </summary>
        public ExecutionsSshEndpoint Endpoint { get; }
        readonly SpaceAccount spaceAccount;
        readonly Proxy proxy;
        readonly MachinePolicy machinePolicy;

        public SshClientFactory(ExecutionsSshEndpoint endpoint, SpaceAccount spaceAccount, Proxy proxy, MachinePolicy machinePolicy)
        {
            Endpoint = endpoint;
            this.spaceAccount = spaceAccount;
            this.proxy = proxy;
            this.machinePolicy = machinePolicy;
        }

        /// <summary>
        /// Runs at the start of every attempt, not in the constructor, so a factory built with a
        /// missing host, fingerprint or account fails only when it tries to connect. It runs before
        /// EstablishConnection's try block, so its exceptions escape without being wrapped.
        /// </summary>
        void ValidateEndpoint()
        {
            if (Endpoint == null) throw new ArgumentNullException("endpoint");
            if (String.IsNullOrEmpty(Endpoint.Host)) throw new ArgumentException("The host must be specified.");
            if (String.IsNullOrEmpty(Endpoint.Fingerprint)) throw new ArgumentException("The remote host's fingerprint must be specified.");
            if (spaceAccount == null) throw new ArgumentNullException("account");
        }
        
        public virtual DisposableBaseClient<SftpClient> EstablishSftpConnection(ITaskLog taskLog)
        {
            taskLog.Verbose("Establishing SFTP connection...");
            // The lambda runs once per attempt, so each retry gets a new SftpClient built on that
            // attempt's ConnectionInfo. The expected fingerprint is passed in so the wrapper can
            // check the host key during Connect.
            var establishedClient = EstablishConnectionWithRetry(connInfo =>
            {
                return new DisposableBaseClient<SftpClient>(new SftpClient(connInfo), connInfo, taskLog, Endpoint.Fingerprint);
            }, taskLog);
            
            taskLog.Verbose("SFTP connection established");

            return establishedClient;
        }
        
        public virtual DisposableBaseClient<SshClient> EstablishSshConnection(ITaskLog taskLog)
        {
            taskLog.Verbose("Establishing SSH connection...");
            // Works the same way as the SFTP path, but builds an SshClient for running commands.
            var establishedClient = EstablishConnectionWithRetry(connInfo =>
            {
                return new DisposableBaseClient<SshClient>(new SshClient(connInfo), connInfo, taskLog, Endpoint.Fingerprint);
            }, taskLog);

            taskLog.Verbose("SSH connection established");

            return establishedClient;
        }
            
        /// <summary>
        /// Asks the host for its key once for each algorithm that connectionInfo offers, in key
        /// order, through the same proxy, and formats the result like the expected fingerprint. It
        /// returns the first algorithm whose fingerprint is exactly equal (ordinal ==) to the
        /// expected one. Every candidate is a separate network probe.
        /// </summary>
        string TryGetHostKeyAlgorithm(ConnectionInfo connectionInfo, ITaskLog taskLog)
        {
            var fingerprintFormat = FingerPrintFormatIdentifier.IdentifyFormatOfFingerPrint(Endpoint.Fingerprint);

            foreach (var keyAlgorithm in connectionInfo.HostKeyAlgorithms.Keys)
            {
                var sshEndpoint =  new SshEndpointDiscovery()
                    .Discover(connectionInfo.Host, connectionInfo.Port, proxy, keyAlgorithm, fingerprintFormat);

                if (sshEndpoint.Endpoint.Fingerprint == Endpoint.Fingerprint)
                    return keyAlgorithm;
            }

            // If no probe matches, ssh-rsa is used, and any real mismatch then shows up as an
            // SshException from OnHostKeyReceived during Connect.
            taskLog.Verbose("Falling back to ssh-rsa.");
            return "ssh-rsa";
        }

        DisposableBaseClient<TClient> EstablishConnectionWithRetry<TClient>(Func<ConnectionInfo, DisposableBaseClient<TClient>> clientConstructor, ITaskLog taskLog)
            where TClient : BaseClient
        {
            // WaitAndRetry(4) allows up to five attempts, waiting with the helper's exponential
            // delays between them. Only exceptions that IsTransient accepts are retried, and these
            // are the wrapped SshEndpointConnectionException or a validation exception from
            // EstablishConnection. After the last retry the exception reaches the caller.
            var retryPolicy = Policy.Handle<Exception>(SshTransientErrorDetectionStrategy.IsTransient)
                .WaitAndRetry(4, RetryPolicyHelpers.DefaultExponentialBackoffDelay, (ex, _, _) =>
                {
                    taskLog.Warn("SSH connection not established. Trying to reconnect...");
                    taskLog.Verbose(ex);
                });

            return retryPolicy.Execute(() => EstablishConnection(clientConstructor, taskLog));
        }

        DisposableBaseClient<TClient> EstablishConnection<TClient>(Func<ConnectionInfo, DisposableBaseClient<TClient>> clientConstructor, ITaskLog taskLog)
            where TClient : BaseClient
        {
            ValidateEndpoint();

            var connectionInfo = GetConnectionInfo();

            // Switches the connection to FIPS mode when the .NET crypto configuration allows only
            // FIPS-approved algorithms.
            if (CryptoConfig.AllowOnlyFipsAlgorithms)
                connectionInfo.UseFipsMode();

            // Declared outside the try so the catch can dispose a client that was built but failed
            // to connect. It stays null if the failure happened earlier, for example during
            // algorithm discovery.
            DisposableBaseClient<TClient>? client = null;

            try
            {
                // A host key algorithm stored on the endpoint wins. Network probing happens only
                // when it is null or empty.
                var keyAlgorithm = Endpoint.HostKeyAlgorithm.IsNullOrEmpty()
                    ? TryGetHostKeyAlgorithm(connectionInfo, taskLog)
                    : Endpoint.HostKeyAlgorithm;

                connectionInfo.PrioritiseHostKeyAlgorithm(keyAlgorithm);

                taskLog.Verbose($"Using {keyAlgorithm} to authenticate SSH Endpoint fingerprint");

                client = clientConstructor(connectionInfo);
                
                // Connecting raises HostKeyReceived, where the wrapper compares fingerprints
                // before the client is returned.
                client.Client.Connect();

                return client;
            }
            catch (Exception ex)
            {
                // Disposal gets its own try so that an error while tearing down is only logged and
                // the original failure is still the one reported.
                try
                {
                    client?.Dispose();
                }
                catch (Exception disposeException)
                {
                    taskLog.Verbose(disposeException, "Failed to dispose SSH Client during teardown");
                }

                // Known error texts are turned into clearer messages. The proxy name-resolution
                // text is checked first, then the target host's. Anything else is wrapped
                // unchanged.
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
        /// Called before the try in EstablishConnection, so the plain "Invalid account type"
        /// exception is not wrapped. The account details type decides between password and
        /// private-key authentication. Both branches take the same proxy tuple and use the policy's
        /// connect timeout.
        /// </summary>
        ConnectionInfo GetConnectionInfo()
        {
            var (proxyHost, proxyPort, proxyType, proxyUsername, proxyPassword) = ParseProxy(proxy);

            if (spaceAccount.Details is UsernamePasswordAccountDetails userAccount)
            {
                // A null password becomes an empty byte array. Otherwise the password is encoded
                // as UTF-8.
                return new PasswordConnectionInfo(Endpoint.Host, Endpoint.Port, userAccount.Username, System.Text.Encoding.UTF8.GetBytes(userAccount.Password?.Value ?? string.Empty), proxyType, proxyHost, proxyPort, proxyUsername, proxyPassword?.Value)
                {
                    Timeout = machinePolicy.ConnectionConnectTimeout
                };
            }

            if (spaceAccount.Details is SshKeyPairAccountDetails sshAccount)
            {
                return new PrivateKeyConnectionInfo(Endpoint.Host, Endpoint.Port, sshAccount.Username, proxyType, proxyHost, proxyPort, proxyUsername, proxyPassword?.Value, GetPrivateKeyAuthentication(sshAccount))
                {
                    Timeout = machinePolicy.ConnectionConnectTimeout
                };
            }

            throw new Exception("Invalid account type");
        }
        
        /// <summary>
        /// A null proxy, or one whose type maps to None, gives (null, 0, None, null, null) and
        /// ignores any stored host or credentials. Otherwise the proxy's host, port, username and
        /// password are copied unchanged. An unsupported proxy type throws from MapProxyType.
        /// </summary>
        public static ValueTuple<string?, int, ProxyTypes, string?, SensitiveString?> ParseProxy(Proxy? proxy)
        {
            string? proxyUsername = null;
            SensitiveString? proxyPassword = null;
            string? proxyHost = null;
            var proxyPort = 0;
            var proxyType = ProxyTypes.None;

            if (proxy != null)
            {
                proxyType = MapProxyType(proxy.ProxyType);

                if (proxyType != ProxyTypes.None)
                {
                    proxyUsername = proxy.Username;
                    proxyHost = proxy.Host;
                    proxyPort = proxy.Port;
                    proxyPassword = proxy.Password;
                }
            }

            return (proxyHost, proxyPort, proxyType, proxyUsername, proxyPassword);
        }

        /// <summary>
        /// Maps HTTP, SOCKS5, SOCKS4 and None one-to-one. Any other value throws SshException, so
        /// an unsupported proxy type stops the connection.
        /// </summary>
        private static ProxyTypes MapProxyType(ProxyType octopusProxyType)
        {
            return octopusProxyType switch
            {
                ProxyType.HTTP => ProxyTypes.Http,
                ProxyType.SOCKS5 => ProxyTypes.Socks5,
                ProxyType.SOCKS4 => ProxyTypes.Socks4,
                ProxyType.None => ProxyTypes.None,
                _ => throw new SshException(
                    $"Unable to support proxy type `{octopusProxyType}` on ssh connections")
            };
        }

        /// <summary>
        /// The private key is stored as base64 and decoded into a MemoryStream for PrivateKeyFile.
        /// The passphrase is passed only when it is non-empty, so an empty passphrase counts as an
        /// unencrypted key.
        /// </summary>
        static PrivateKeyFile GetPrivateKeyAuthentication(SshKeyPairAccountDetails sshKeyPairAccount)
        {
            var buffer = Convert.FromBase64String(sshKeyPairAccount.PrivateKeyFile?.Value!);
            var stream = new MemoryStream(buffer);

            if (!string.IsNullOrEmpty(sshKeyPairAccount.PrivateKeyPassphrase?.Value))
                return new PrivateKeyFile(stream, sshKeyPairAccount.PrivateKeyPassphrase?.Value);

            return new PrivateKeyFile(stream);
        }

        /// <summary>
        /// Owns a connected SSH.NET client together with the ConnectionInfo it was built from. The
        /// constructor sets a 30-second keep-alive and attaches the host-key and error handlers
        /// before Connect is called.
        /// </summary>
        public class DisposableBaseClient<TBaseClient> : IDisposable where TBaseClient : BaseClient
        {
            readonly ConnectionInfo connectionInfo;
            readonly ITaskLog taskLog;
            readonly string fingerprint;

            public DisposableBaseClient(TBaseClient client, ConnectionInfo connectionInfo, ITaskLog taskLog, string fingerprint)
            {
                Client = client;
                this.connectionInfo = connectionInfo;
                this.taskLog = taskLog;
                this.fingerprint = fingerprint;
                Client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                Client.HostKeyReceived += OnHostKeyReceived;
                Client.ErrorOccurred += OnErrorOccurred;
            }

            public TBaseClient Client { get; }

            void OnErrorOccurred(object? sender, ExceptionEventArgs e)
            {
                this.taskLog.Error(e.Exception, "An error occurred.");
            }

            void OnHostKeyReceived(object? sender, HostKeyEventArgs args)
            {
                // If the host presents no fingerprint, the connection is rejected outright.
                if (args.FingerPrint == null)
                {
                    throw new SshException("The remote host is unauthenticated.");
                }

                var format = FingerPrintFormatIdentifier.IdentifyFormatOfFingerPrint(fingerprint);

                // The expected value's format decides the comparison. For SHA256, the prefix and
                // trailing '=' padding are removed and the rest is compared case-sensitively with
                // FingerPrintSHA256. For example, the prefix followed by "AbC1=" becomes "AbC1".
                // Any other format is compared whole, ignoring case, with FingerPrintMD5.
                var (convertedFingerPrint, actualFingerprint, comparisonStringComparison) =
                    format == FingerPrintFormat.SHA256 ? (fingerprint[FingerPrintFormatIdentifier.Sha256Prefix.Length..].TrimEnd('='), args.FingerPrintSHA256, StringComparison.Ordinal) : (fingerprint, args.FingerPrintMD5, StringComparison.OrdinalIgnoreCase);
                
                if (!convertedFingerPrint.Equals(actualFingerprint, comparisonStringComparison))
                {
                    throw new SshException($"The remote host's fingerprint {actualFingerprint} (presented as '{args.HostKeyName}') does not match the expected fingerprint {fingerprint}");
                }
            }

            /// <summary>
            /// Detaches the handlers before disposing, so the client no longer calls into this
            /// wrapper. Then it disposes the client, and the ConnectionInfo too if that type is
            /// disposable.
            /// </summary>
            public void Dispose()
            {
               Client.HostKeyReceived -= OnHostKeyReceived;
               Client.ErrorOccurred -= OnErrorOccurred;
               
                Client.Dispose();
                (connectionInfo as IDisposable)?.Dispose();
            }
        }
    }
}
