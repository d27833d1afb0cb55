using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.MessageContracts;

/// <summary>
/// Empty: the project's variables were moved into Git.
/// </summary>
[MessageContract]
public class ConvertProjectVariablesToGitResponse
{
}
