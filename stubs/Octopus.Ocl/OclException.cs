// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Ocl;

/// <summary>
/// OCL text that cannot be read, or a value that cannot be converted to or from OCL.
/// </summary>
public class OclException : Exception
{
    public OclException(string message)
        : base(message)
    {
    }

    public OclException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
