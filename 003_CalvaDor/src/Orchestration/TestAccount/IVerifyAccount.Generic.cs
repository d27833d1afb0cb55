/*
 * A typed variant of IVerifyAccount that is contravariant in the account type it verifies.
 */
using Octopus.Core.Model.Environments.Accounts;

namespace CalvaDor.Orchestration.TestAccount
{
    public interface IVerifyAccount<in T> : IVerifyAccount where T : Account
    {
        void Verify(T account);
    }
}
