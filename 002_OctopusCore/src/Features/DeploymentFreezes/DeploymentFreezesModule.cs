/*
 * Registers the freeze validator, the freeze checker and a server-task precondition by interface,
 * each shared within an Autofac lifetime scope. GlobalDeploymentFreezesFeatureChecker is
 * registered as its own type with Autofac's default lifetime, a new instance per dependency.
 */
using Autofac;
using Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart;
using Octopus.Core.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes
{
    public class DeploymentFreezesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<DeploymentFreezeValidator>().As<IDeploymentFreezeValidator>().InstancePerLifetimeScope();

            //Rule: WhenDeploymentsStart
            builder.RegisterType<DeploymentFreezeServerTaskPrecondition>().As<Tasks.ITaskPrecondition>().InstancePerLifetimeScope();
            builder.RegisterType<DeploymentFreezeChecker>().As<IDeploymentFreezeChecker>().InstancePerLifetimeScope();

            builder.RegisterType<GlobalDeploymentFreezesFeatureChecker>();
        }
    }
}
