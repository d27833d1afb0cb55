namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// How many text and sensitive variables a move to Git would write.
/// </summary>
[MessageContract]
public class ConvertProjectVariablesToGitSummaryResponse
{
    public int TextVariableCount { get; set; }

    public int SensitiveVariableCount { get; set; }
}
