/*
 * A single SSH command that can run synchronously or via BeginExecute/EndExecute. It can be
 * cancelled, exposes its output streams and exit status, and is disposable.
 */
using System;
using System.IO;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity;

public interface ISshCommand : IDisposable
{
    Stream OutputStream { get; }

    Stream ExtendedOutputStream { get; }

    int ExitStatus { get; }

    IAsyncResult BeginExecute();

    void CancelAsync();

    string EndExecute(IAsyncResult asynch);

    string Execute();
}
