/*
 * Registers account verifiers and a verifier factory with Autofac. The factory picks a verifier
 * for an account by looking up the type provider registered for that account's type.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model.Accounts;

namespace CalvaDor.Orchestration.TestAccount
{
    public class TestAccountModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every non-abstract scanned type that implements IVerifyAccount is offered as IVerifyAccount,
            // with a new instance for each resolve.
            builder.RegisterTypes(
                    AppDomainScanner
                        .NonAbstractOctopusTypes
                        .Where(t => typeof(IVerifyAccount).IsAssignableFrom(t))
                        .ToArray())
                .As<IVerifyAccount>()
                .InstancePerDependency();
            // Each resolve gets a new factory, exposed through every interface it implements,
            // including IAccountVerificationFactory.
            builder.RegisterType<AccountVerificationFactory>()
                .AsImplementedInterfaces()
                .InstancePerDependency();
            
        }
    }
    
    public class AccountVerificationFactory : IAccountVerificationFactory
    {
        private readonly AccountTypeRegistry accountTypeRegistry;

        public AccountVerificationFactory(AccountTypeRegistry accountTypeRegistry)
        {
            this.accountTypeRegistry = accountTypeRegistry;
        }
        
        /// <summary>
        /// The returned verifier is the Verifier property of the provider found for
        /// account.Details.AccountType. It is not resolved from the IVerifyAccount registrations
        /// above, so all accounts of the same type receive that provider's verifier.
        /// </summary>
        public IVerifyAccount Create(IAmAnAccount account)
        {
            var accountTypeProvider = accountTypeRegistry.GetTypeProviderByType(account.Details.AccountType);
            return accountTypeProvider.Verifier;
        }
    }
}
