/*
 * Adapts an SSH.NET SshCommand to ISshCommand. It forwards the streams, execution, cancellation
 * and disposal unchanged. The only change is ExitStatus, where a missing status becomes -1 so
 * callers always get an int.
 */
using System;
using System.IO;
using Renci.SshNet;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public class SshCommandWrapper : ISshCommand
    {
        private readonly SshCommand command;

        public SshCommandWrapper(SshCommand command)
        {
            this.command = command;
        }
        
        public Stream OutputStream => command.OutputStream;

        public Stream ExtendedOutputStream => command.ExtendedOutputStream;
        
        public int ExitStatus => command.ExitStatus ?? -1;
        
        public void CancelAsync()
        {
            command.CancelAsync();
        }

        public string? EndExecute(IAsyncResult asynch)
        {
            return command.EndExecute(asynch);
        }

        public void Dispose()
        {
            command.Dispose();
        }

        public IAsyncResult BeginExecute()
        {
            return command.BeginExecute();
        }

        public string Execute()
        {
            return command.Execute();
        }
    }
}
