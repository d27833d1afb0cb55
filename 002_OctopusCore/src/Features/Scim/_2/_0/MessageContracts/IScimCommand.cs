/*
 * Marks a command as SCIM-scoped by naming the identity provider it acts for.
 */
namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

public interface IScimCommand
{
    IdentityProviderName IdentityProvider { get; }
}
