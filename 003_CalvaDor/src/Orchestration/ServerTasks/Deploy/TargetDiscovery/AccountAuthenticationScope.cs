/*
 * Holds authentication details for target discovery that come from a stored account: a type label,
 * the account's id, account details of any shape, and a method label that defaults to "Account".
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class AccountAuthenticationScope<TAccountDetails> : ITargetDiscoveryAuthenticationDetails
{
    public AccountAuthenticationScope(string type, string accountId, TAccountDetails accountDetails, string authenticationMethod = "Account")
    {
        Type = type;
        AccountId = accountId;
        AccountDetails = accountDetails;
        AuthenticationMethod = authenticationMethod;
    }

    public string Type { get; }
    public string AuthenticationMethod { get; }
    public string AccountId { get; set; }
    public TAccountDetails AccountDetails { get; set; }
}
