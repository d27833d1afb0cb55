// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class UriExtensions
{
    /// <summary>True when no URI is given or its text is blank, so an endpoint's address counts as missing.</summary>
    public static bool IsNullOrEmpty(this Uri? uri) => uri is null || string.IsNullOrWhiteSpace(uri.OriginalString);
}
