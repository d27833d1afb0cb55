/*
 * Creates a new SigningKey.
 */
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface ISigningKeyCreator
    {
        SigningKey CreateSigningKey();
    }
}
