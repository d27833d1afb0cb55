/*
 * Reads SupportedAccountTypesAttribute by reflection and returns its account types, or an empty
 * array when nothing is found. It reads the attribute either from the CommunicationStyle enum
 * member matching a value or from an object's own runtime type.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Accounts
{
    public static class SupportedAccountTypesExtensions
    {
        public static AccountType[] GetAccountTypes(this CommunicationStyle communicationStyle)
        {
            // Finds the enum field by the name ToString gives. For a numeric value with no named
            // member, GetMember finds nothing and First throws.
            var attribute = typeof(CommunicationStyle)
                .GetMember(communicationStyle.ToString()).First()
                .GetCustomAttributes(typeof(SupportedAccountTypesAttribute), false).FirstOrDefault();

            // The ?? fallback returns an empty array instead of null when the chain yields null.
            return attribute
                .Map(attributes => (SupportedAccountTypesAttribute)attributes)
                .Map(attributes => attributes.AccountTypes) ?? new AccountType[0];
        }
        
        /// <summary>
        /// Looks at the argument's runtime type rather than an enum member, and the false argument
        /// means base classes are not searched.
        /// </summary>
        public static AccountType[] GetAccountTypes(this object communicationStyle)
        {
            var attribute = communicationStyle.GetType()
                .GetCustomAttributes(typeof(SupportedAccountTypesAttribute), false).FirstOrDefault();

            return attribute
                .Map(attributes => (SupportedAccountTypesAttribute)attributes)
                .Map(attributes => attributes.AccountTypes) ?? new AccountType[0];
        }
    }
}
