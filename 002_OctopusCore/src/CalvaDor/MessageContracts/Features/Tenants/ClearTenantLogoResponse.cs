namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenant's logo is cleared.
/// </summary>
[MessageContract]
public class ClearTenantLogoResponse
{
}
