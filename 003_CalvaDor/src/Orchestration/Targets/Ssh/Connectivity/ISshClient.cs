/*
 * SSH client that connects and creates commands from command text.
 */
namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface ISshClient
{
    bool IsConnected { get; }

    void Connect();

    ISshCommand CreateCommand(string commandText);
}
