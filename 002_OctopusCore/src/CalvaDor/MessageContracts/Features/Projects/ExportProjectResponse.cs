
namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The answer to an export; no caller reads a member of it.
/// </summary>
[MessageContract]
public class ExportProjectResponse
{
}
