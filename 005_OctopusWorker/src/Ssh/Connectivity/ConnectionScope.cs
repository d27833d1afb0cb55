/*
 * Holds at most one SFTP client and one SSH client for a single endpoint. Each client is created
 * through the shared client factory on first use, and again whenever the previous one is null or
 * has disconnected. Both getters check the client, take one shared lock, then check again, so
 * concurrent callers reuse a live client instead of each opening a new one. Dispose closes
 * whichever clients are still connected at that moment.
 */
using System;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Renci.SshNet;

namespace Octopus.Worker.Ssh.Connectivity
{
    public class ConnectionScope : IDisposable
    {
        readonly SshClientFactory sshClientFactory;
        readonly ILog log = Log.Octopus();
        readonly object syncObj = new object();
        SftpClient sftpClient;
        SshClient sshClient;

        public ConnectionScope(SshClientFactory sshClientFactory)
        {
            this.sshClientFactory = sshClientFactory;
        }

        /// <summary>
        /// Returns the configured host fingerprint of the factory's endpoint.
        /// </summary>
        public string EndpointDiscriminator => sshClientFactory.Endpoint.Fingerprint;

        public virtual SftpClient SftpClient
        {
            get
            {
                // Fast path without locking. The second check inside the lock stops two threads
                // that both saw a dead client from each opening a replacement.
                if (IsSftpClientConnected)
                    return sftpClient;

                lock (syncObj)
                {
                    if (IsSftpClientConnected)
                        return sftpClient;

                    // Overwrites a null or disconnected client. The dropped instance is not
                    // disposed here.
                    sftpClient = sshClientFactory.EstablshSftpConnection();
                }
                return sftpClient;
            }
        }

        bool IsSftpClientConnected
        {
            get { return sftpClient != null && sftpClient.IsConnected; }
        }

        bool IsSshClientConnected
        {
            get { return sshClient != null && sshClient.IsConnected; }
        }

        public virtual SshClient SshClient
        {
            get
            {
                if (IsSshClientConnected)
                    return sshClient;

                lock (syncObj)
                {
                    if (IsSshClientConnected)
                        return sshClient;

                    // Uses the same lock object as the SFTP getter, so creating one client type
                    // blocks creating the other.
                    sshClient = sshClientFactory.EstablshSshConnection();
                }
                return sshClient;
            }
        }

        public void Dispose()
        {
            // Only clients that are still connected are disposed. A client that has already
            // dropped is left untouched.
            if (IsSftpClientConnected)
            {
                log.Verbose("Disposing SFTP connection...");
                sftpClient.Dispose();
            }

            if (IsSshClientConnected)
            {
                log.Verbose("Disposing SSH connection...");
                sshClient.Dispose();
            }
        }
    }
}
