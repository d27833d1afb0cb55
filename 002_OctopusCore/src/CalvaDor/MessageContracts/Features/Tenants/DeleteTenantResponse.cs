namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The tenant is gone.
/// </summary>
[MessageContract]
public class DeleteTenantResponse
{
}
