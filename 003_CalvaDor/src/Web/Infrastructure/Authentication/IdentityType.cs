/*
 * The kinds of identity a caller can present: a username or an API key.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public enum IdentityType
    {
        Username,
        ApiKey,
    }
}
