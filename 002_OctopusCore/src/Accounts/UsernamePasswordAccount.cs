/*
 * Registers the username and password account type with its model, API type, validator, mapper,
 * service message handler and usage metric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Results;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using FluentValidation;

namespace Octopus.Core.Accounts
{
    internal class UsernamePasswordAccount : IAccountTypeProvider
    {
        /// <summary>
        /// Any read of Verifier throws NotSupportedException, so callers must not request a
        /// verifier for this type.
        /// </summary>
        public IVerifyAccount Verifier => throw new NotSupportedException();

        public IEnumerable<(string Name, object Value)> GetFeatureUsage(IAccountMetricContext context)
        {
            // One metric: how many username and password accounts are stored.
            yield return ("usernamepasswordaccount", context.GetAccountDetails<UsernamePasswordAccountDetails>().Count());
        }

        public AccountType AccountType { get; } = AccountTypes.UsernamePasswordAccountType;
        public Type ModelType { get; } = typeof(UsernamePasswordAccountDetails);
        public Type ApiType { get; } = typeof(UsernamePasswordAccountResource);
        public IValidator Validator { get; } = new UsernamePasswordAccountValidator();
        public IMapAccountDetails Mapper { get; } = new UsernamePasswordAccountDetailsMapper();
        public ICreateAccountDetailsServiceMessageHandler CreateAccountDetailsServiceMessageHandler { get; } = new CreateUsernamePasswordAccountDetailsServiceMessageHandler();
    }
}
