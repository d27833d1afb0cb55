/*
 * Distinguishes the authentication cookie from the antiforgery token cookie.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public enum CookiePurpose
    {
        Authentication,
        AntiforgeryToken,
    }
}
