using CalvaDor.MessageContracts;

namespace CalvaDor.Extensibility.HostServices.Web;

/// <summary>
/// Contributes extra named links to the API root document (the home controller adds them after its own).
/// </summary>
public interface IHomeLinksContributor
{
    Task<IDictionary<string, Href>> GetLinksToContribute(CancellationToken cancellationToken);
}
