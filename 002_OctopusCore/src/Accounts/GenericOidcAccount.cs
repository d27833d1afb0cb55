/*
 * Describes the generic OIDC account type as one provider, which AccountTypeRegistry can index by
 * its AccountType value. The provider bundles the model and API types with a validator, mapper,
 * verifier, usage metric and service-message handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Accounts
{
    public class GenericOidcAccount : IAccountTypeProvider
    {
        public AccountType AccountType { get; } = AccountTypes.GenericOidcAccountType;
        /// <summary>
        /// Unlike the other members, which are created once per provider instance, the verifier is
        /// a new object on every read.
        /// </summary>
        public IVerifyAccount Verifier => new GenericOidcAccountVerifier();
        public Type ModelType { get; } = typeof(GenericOidcAccountDetails);
        public Type ApiType { get; } = typeof(GenericOidcAccountResource);
        public IValidator Validator { get; } = new GenericOidcAccountValidator();
        public IMapAccountDetails Mapper { get; } = new GenericOidcAccountDetailsMapper();

        public IEnumerable<(string Name, object Value)> GetFeatureUsage(IAccountMetricContext context)
        {
            // Reports a single usage metric: the number of generic OIDC account details the
            // context returns.
            yield return ("genericoidcaccount", context.GetAccountDetails<GenericOidcAccountDetails>().Count());
        }

        public ICreateAccountDetailsServiceMessageHandler CreateAccountDetailsServiceMessageHandler { get; } = new CreateGenericOidcAccountDetailsServiceMessageHandler();
    }
}
