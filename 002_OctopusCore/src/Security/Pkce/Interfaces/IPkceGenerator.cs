/*
 * Creates a fresh PkcePair for a PKCE authorization request.
 */
namespace Octopus.Core.Security.Pkce.Interfaces;

public interface IPkceGenerator
{
    PkcePair CreatePkcePair();
}
