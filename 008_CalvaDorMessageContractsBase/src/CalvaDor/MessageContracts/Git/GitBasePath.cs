using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// The folder inside a repository under which a project's files are kept, such as ".octopus".
/// </summary>
public class GitBasePath : CaseSensitiveStringTinyType
{
    public GitBasePath(string value) : base(value)
    {
    }
}
