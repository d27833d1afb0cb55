/*
 * Autofac module that registers this assembly's validators, the deployment action validators and
 * the account type retriever.
 */
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

namespace Octopus.Core.Validation
{
    public class FluentValidationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Every non-abstract IValidator in this assembly is exposed as all the interfaces it
            // implements.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                    .Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IValidator>()).ToArray())
                .AsImplementedInterfaces();

            // Registered as one shared instance per root scope; Autofac gives the last
            // registration precedence, so resolving its interfaces yields this instance.
            builder.RegisterType<MachinePolicyValidator>()
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();

            // Scan for the action validators and register as IDeploymentActionValidator.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                .Where(t => t.IsAssignableTo<IDeploymentActionValidator>()).ToArray()).As<IDeploymentActionValidator>();
            
            // Registered for all its interfaces as one instance per root lifetime scope.
            builder.RegisterType<AccountTypeRetriever>()
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();
        }
    }
}
