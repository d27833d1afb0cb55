using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A pattern that names protected branches, with '*' and '?' as wildcards; compared with regard
/// to case, as branch names are.
/// </summary>
public class BranchNamePattern : CaseSensitiveStringTinyType
{
    public BranchNamePattern(string value) : base(value)
    {
    }
}
