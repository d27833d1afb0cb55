/*
 * Adapts an SSH.NET SshClient to ISshClient by forwarding the connection state and Connect, and
 * wrapping each created command in SshCommandWrapper.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Renci.SshNet;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public class SshClientWrapper : ISshClient
    {
        readonly SshClient client;

        public SshClientWrapper(SshClient client)
        {
            this.client = client;
        }

        public bool IsConnected => client.IsConnected;

        public void Connect()
        {
            client.Connect();
        }

        public ISshCommand CreateCommand(string commandText)
        {
            return new SshCommandWrapper(client.CreateCommand(commandText));
        }
    }
}
