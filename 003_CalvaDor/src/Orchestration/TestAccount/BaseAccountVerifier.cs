/*
 * Lets callers verify any Account through one non-generic entry point: Verify(Account) checks the
 * runtime type and forwards to the typed override, throwing on a mismatch or a null account.
 */
using System;
using Octopus.Core.Model.Environments.Accounts;

namespace CalvaDor.Orchestration.TestAccount
{
    public abstract class BaseAccountVerifier<T> : IVerifyAccount<T> where T : Account
    {
        public void Verify(Account account)
        {
            if (!(account is T castTo))
            {
                throw new Exception("Invalid account type provided to verify. Expected $" + typeof(T).Name);
            }

            Verify(castTo);
        }

        public abstract void Verify(T account);
    }
}
