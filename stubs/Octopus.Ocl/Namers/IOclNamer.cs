// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Ocl.Namers;

/// <summary>
/// Turns a .NET member name into the name an OCL element carries.
/// </summary>
public interface IOclNamer
{
    string FormatName(string name);
}
