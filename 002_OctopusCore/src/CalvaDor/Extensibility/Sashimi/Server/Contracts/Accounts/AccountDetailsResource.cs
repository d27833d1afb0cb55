namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// The API shape of an account's details; its "AccountType" tells which kind of details it is.
/// </summary>
public abstract class AccountDetailsResource
{
    public abstract AccountType AccountType { get; }
}
