namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Empty: the logo was changed.
/// </summary>
[MessageContract]
public class ModifyProjectLogoResponse
{
}
