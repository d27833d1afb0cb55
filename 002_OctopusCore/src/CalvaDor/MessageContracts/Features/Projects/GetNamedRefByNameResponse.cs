using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Wraps the named reference that was found.
/// </summary>
[MessageContract]
public class GetNamedRefByNameResponse
{
    protected GetNamedRefByNameResponse()
    {
    }

    public GetNamedRefByNameResponse(GitNamedRefByNameResource resource)
    {
        Resource = resource;
    }

    [Required]
    public GitNamedRefByNameResource Resource { get; set; } = null!;
}
