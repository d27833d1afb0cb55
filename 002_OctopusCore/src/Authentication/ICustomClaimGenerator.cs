
/*
 * Builds a map from extra claim names to their values out of an OpenID Connect context.
 */
namespace Octopus.Core.Authentication;

public interface ICustomClaimGenerator
{
    IDictionary<string, object> Generate(IOpenIdConnectContext context);
}
