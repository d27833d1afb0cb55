/*
 * Registers the approval policy resolver with Autofac behind its interface, one instance per
 * lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.Approvals
{
    public class ApprovalsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApprovalPolicyResolver>().As<IApprovalPolicyResolver>().InstancePerLifetimeScope();
        }
    }
}
