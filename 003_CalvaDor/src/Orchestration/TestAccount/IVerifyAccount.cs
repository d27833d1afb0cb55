using Octopus.Core.Model.Environments.Accounts;

namespace CalvaDor.Orchestration.TestAccount
{
    /// <summary>
    /// Untyped entry point; IVerifyAccount&lt;T&gt; adds an overload for one account type.
    /// </summary>
    public interface IVerifyAccount
    {
        /// <summary>
        /// The method to attempt to verify an accounts credentials are correct
        /// </summary>
        void Verify(Account account);
    }
}
