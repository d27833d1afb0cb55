/*
 * Carries the single account identifier given to the obsolete TestAccount task controller.
 */
using System;

namespace CalvaDor.Orchestration.TestAccount
{
    [Obsolete("Use TestAccountBffCommand instead")]
    public class AccountTestTaskArguments
    {
        public AccountTestTaskArguments(string accountId) => AccountId = accountId;

        public string AccountId { get; }
    }
}
