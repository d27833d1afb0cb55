/*
 * Carries one TenantResource as a reply; built through the protected constructor, Resource stays
 * null until its setter is called.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenant that was asked for.
/// </summary>
[MessageContract]
public class GetTenantByIdResponse
{
    protected GetTenantByIdResponse()
    {
    }

    public GetTenantByIdResponse(TenantResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// default! only silences nullable warnings, so Required is what marks a missing resource.
    /// </summary>
    [Required]
    public TenantResource Resource { get; set; } = default!;
}
