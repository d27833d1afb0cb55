/*
 * Produces a subject string from an OpenID Connect context.
 */
namespace Octopus.Core.Authentication;

public interface IOidcSubjectGenerator
{
    string Generate(OpenIdConnectContext context);
}
