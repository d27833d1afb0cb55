/*
 * Autofac module that registers each account verifier and the factory that builds verifiers.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts;

public class TestAccountModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every non-abstract scanned type that implements IVerifyAccount is registered as
        // IVerifyAccount, with a new instance on each resolve.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                .Where(t => t.IsAssignableTo<IVerifyAccount>()).ToArray()
            )
            .As<IVerifyAccount>()
            .InstancePerDependency();

        // The factory is exposed under all of its interfaces, including the
        // IAccountVerificationFactory that the test handler uses.
        builder.RegisterType<AccountVerificationFactory>().AsImplementedInterfaces().InstancePerDependency();
    }
}
