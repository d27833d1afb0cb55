// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Git;

namespace Octopus.Git;

/// <summary>
/// A git operation that cannot be carried out.
/// </summary>
public class GitException : Exception
{
    public GitException(string message)
        : base(message)
    {
    }

    public GitException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// A reference that the repository does not have.
/// </summary>
public class GitRefNotFoundException : GitException
{
    public GitRefNotFoundException(GitRef gitRef)
        : base($"The {gitRef.GetRefTypeName().ToLowerInvariant()} '{gitRef.ToShortName()}' could not be found in the repository.")
    {
        GitRefName = gitRef.ToCanonicalName();
    }

    public GitRefNotFoundException(string gitRefName)
        : base($"The reference '{gitRefName}' could not be found in the repository.")
    {
        GitRefName = gitRefName;
    }

    public string GitRefName { get; }
}
