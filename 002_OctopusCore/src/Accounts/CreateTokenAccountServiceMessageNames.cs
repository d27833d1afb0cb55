/*
 * Holds the message name and attribute keys of the create-tokenaccount service message as
 * constants, so code that builds or reads it shares one spelling.
 */
namespace Octopus.Core.Accounts;

static class CreateTokenAccountServiceMessageNames
{
    public const string CreateAccountName = "create-tokenaccount";
    public const string NameAttribute = "name";
    public const string TokenAttribute = "token";
    public const string UpdateIfExistingAttribute = "updateIfExisting";
}
