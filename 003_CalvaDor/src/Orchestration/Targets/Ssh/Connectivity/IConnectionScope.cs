/*
 * Disposable scope identified by EndpointDiscriminator that hands out SFTP and SSH clients.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface IConnectionScope : IDisposable
{
    string EndpointDiscriminator { get; }

    ISftpClient GetSftpClient();

    ISshClient GetSshClient();
}
