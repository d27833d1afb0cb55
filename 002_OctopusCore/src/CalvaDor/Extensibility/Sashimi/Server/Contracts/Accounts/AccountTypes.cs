namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// The kinds of account that the server knows of itself. The ids are the ones stored as the
/// "AccountType" of an account's details (the stored JSON, the account converter's mappings and the
/// upgrade scripts use the same names).
/// </summary>
public static class AccountTypes
{
    public static readonly AccountType UsernamePasswordAccountType = new("UsernamePassword");
    public static readonly AccountType SshKeyPairAccountType = new("SshKeyPair");
    public static readonly AccountType TokenAccountType = new("Token");
    public static readonly AccountType AmazonWebServicesAccountType = new("AmazonWebServicesAccount");
    public static readonly AccountType AzureSubscriptionAccountType = new("AzureSubscription");
    public static readonly AccountType AzureServicePrincipalAccountType = new("AzureServicePrincipal");
    public static readonly AccountType AzureOidcAccountType = new("AzureOidc");
    public static readonly AccountType GenericOidcAccountType = new("GenericOidcAccount");
}
