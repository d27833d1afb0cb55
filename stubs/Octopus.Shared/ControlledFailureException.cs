// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared;

/// <summary>
/// A failure the program expected and can explain to the user in its message (a bad argument, a
/// missing setting): shown without a stack trace.
/// </summary>
public class ControlledFailureException : Exception
{
    public ControlledFailureException(string message) : base(message)
    {
    }

    public ControlledFailureException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
