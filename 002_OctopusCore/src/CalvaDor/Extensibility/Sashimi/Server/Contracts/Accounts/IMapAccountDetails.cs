namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Turns account details into their API resource and a resource (with the details it replaces, if
/// any) into details.
/// </summary>
public interface IMapAccountDetails
{
    AccountDetailsResource MapToResource(AccountDetails source);

    AccountDetails CreateModel(AccountDetailsResource source, AccountDetails existing);
}
