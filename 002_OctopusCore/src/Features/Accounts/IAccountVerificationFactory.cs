/*
 * Creates an account verifier for a given account.
 */
using Octopus.Core.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts
{
    public interface IAccountVerificationFactory
    {
        IVerifyAccount Create(IAmAnAccount account);
    }
}
