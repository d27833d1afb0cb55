// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Tentacle.Contracts;

namespace Octopus.Shared.Scripts;

/// <summary>Where a running script's output goes: a writer is taken for one run and disposed when the run ends.</summary>
public interface IScriptLog
{
    IScriptLogWriter CreateWriter();

    /// <summary>The output written after the given sequence number; nextSequenceNumber is where the next read starts.</summary>
    List<ProcessOutput> GetOutput(long afterSequenceNumber, out long nextSequenceNumber);
}

/// <summary>Takes the lines a script writes; disposing it ends the run's output.</summary>
public interface IScriptLogWriter : IDisposable
{
    void WriteOutput(ProcessOutputSource source, string message);
}
