/*
 * Registers the compliance policy engine under ICompliancePolicyEngine and the execution
 * compliance precondition under ITaskPrecondition with Autofac, each shared within a lifetime
 * scope.
 */
using Autofac;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Tasks;

namespace CalvaDor.CompliancePolicies
{
    public class CompliancePoliciesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<CompliancePolicyEngine>()
                .As<ICompliancePolicyEngine>()
                .InstancePerLifetimeScope();
            builder.RegisterType<ExecutionCompliancePolicyTaskPrecondition>()
                .As<ITaskPrecondition>()
                .InstancePerLifetimeScope();
        }
    }
}
