namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Whether a finding is only a notice or something that stands in the way.
/// </summary>
public enum MessageCategory
{
    Info,
    Error
}
