/*
 * Creates the IVerifyAccount for a given account.
 */
using Octopus.Core.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Orchestration.TestAccount;

public interface IAccountVerificationFactory
{
    IVerifyAccount Create(IAmAnAccount account);
}
