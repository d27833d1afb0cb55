namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Checks that an account works, throwing when it does not.
/// </summary>
public interface IVerifyAccount
{
    Task Verify(AccountDetails account, CancellationToken cancellationToken);
}
