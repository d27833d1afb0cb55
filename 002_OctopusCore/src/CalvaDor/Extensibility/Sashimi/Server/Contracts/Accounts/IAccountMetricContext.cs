namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// The account details that usage figures are counted over.
/// </summary>
public interface IAccountMetricContext
{
    IEnumerable<T> GetAccountDetails<T>() where T : AccountDetails;
}
