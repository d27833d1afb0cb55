// Stand-in for the Octodiff library (outside code that no registry here serves): written from this program's calls.
namespace Octodiff.Diagnostics;

public interface IProgressReporter
{
    void ReportProgress(string operation, long currentPosition, long total);
}

/// <summary>Reports nothing.</summary>
public class NullProgressReporter : IProgressReporter
{
    public void ReportProgress(string operation, long currentPosition, long total)
    {
    }
}
