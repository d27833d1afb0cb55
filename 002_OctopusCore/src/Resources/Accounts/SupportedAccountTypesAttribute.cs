/*
 * Field attribute listing the account types a field allows; SupportedAccountTypesExtensions reads
 * it back.
 */
using System;

namespace Octopus.Core.Resources.Accounts
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SupportedAccountTypesAttribute : Attribute
    {
        public SupportedAccountTypesAttribute(params AccountType[] accountTypes)
        {
            AccountTypes = accountTypes;
        }
        
        public AccountType[] AccountTypes { get; }
    }
}
