/*
 * Registers the token account type: its model and API types, validator, mapper, service message
 * handler and a usage count metric.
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
    internal class TokenAccount : IAccountTypeProvider
    {
        /// <summary>
        /// There is no initializer or setter, so Verifier is always null for token accounts.
        /// </summary>
        public IVerifyAccount Verifier { get; }

        public IEnumerable<(string Name, object Value)> GetFeatureUsage(IAccountMetricContext context)
        {
            // One metric: the number of stored token accounts.
            yield return ("tokenaccount", context.GetAccountDetails<TokenAccountDetails>().Count());
        }

        public AccountType AccountType { get; } = AccountTypes.TokenAccountType;
        public Type ModelType { get; } = typeof(TokenAccountDetails);
        public Type ApiType { get; } = typeof(TokenAccountResource);
        public IValidator Validator { get; } = new TokenAccountValidator();
        public IMapAccountDetails Mapper { get; } = new TokenAccountDetailsMapper();
        public ICreateAccountDetailsServiceMessageHandler CreateAccountDetailsServiceMessageHandler { get; } = new CreateTokenAccountDetailsServiceMessageHandler();
    }
}
