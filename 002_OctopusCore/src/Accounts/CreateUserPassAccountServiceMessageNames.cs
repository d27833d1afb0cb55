/*
 * Holds the message name and attribute keys of the create-userpassaccount service message; it has
 * the same name and updateIfExisting keys as the token variant, but carries username and password
 * keys instead of a token key.
 */
namespace Octopus.Core.Accounts;

static class CreateUserPassAccountServiceMessageNames
{
    public const string CreateAccountName = "create-userpassaccount";
    public const string NameAttribute = "name";
    public const string UsernameAttribute = "username";
    public const string PasswordAttribute = "password";
    public const string UpdateIfExistingAttribute = "updateIfExisting";
}
