/*
 * Validates an issuer's signing keys, using the next private key and the issuer's array of public
 * keys. It returns no value, and nullable annotations are turned on.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Signing;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.Signing;

public interface ISigningKeyValidator
{
    Task ValidateSigningKeys(string issuer, PrivateSigningKey nextSigningKey, PublicSigningKey[] issuerKeys, CancellationToken cancellationToken);
}
