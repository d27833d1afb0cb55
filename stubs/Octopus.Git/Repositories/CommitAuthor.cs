// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Repositories;

/// <summary>
/// The name and email address a commit is signed with.
/// </summary>
public class CommitAuthor
{
    /// <summary>The server itself, for the commits it makes on its own account.</summary>
    public static readonly CommitAuthor Octopus = new("CalvaDor Server", "server@calvador.invalid");

    public CommitAuthor(string? name, string? email)
    {
        Name = name;
        Email = email;
    }

    public string? Name { get; }

    public string? Email { get; }

    public override string ToString() => Email is null ? Name ?? string.Empty : $"{Name} <{Email}>";
}
