/*
 * Autofac module that wires the deployment services, giving shared singletons to factories,
 * registries and the plan service while handlers and helpers stay short-lived.
 */
using Autofac;
using CalvaDor.Orchestration.Deploy.Email;
using CalvaDor.Orchestration.Deploy.Manifest;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Each action definition type in this assembly is registered as a shared singleton, so
            // every resolve of IDeploymentActionDefinition gets the same instances.
            builder.RegisterAssemblyTypes(ThisAssembly).As<IDeploymentActionDefinition>().SingleInstance();
            builder.RegisterType<DeploymentFactory>().As<IDeploymentFactory>().SingleInstance();
            builder.RegisterType<DeploymentManifestFactory>().As<IDeploymentManifestFactory>().SingleInstance();
            builder.RegisterType<DeploymentActionRegistry>().As<IDeploymentActionRegistry>().SingleInstance();
            builder.RegisterType<DeploymentPlanService>().As<IDeploymentPlanService>().SingleInstance();
            // No lifetime is set, so Autofac's default applies: each resolve builds a new
            // instance.
            builder.RegisterType<MachineVariableCollector>().As<IMachineVariableCollector>();
            builder.RegisterType<SmtpClientWrapper>().As<ISmtpClient>();
            builder.RegisterType<ActionHandlerRegistry>().As<IActionHandlerRegistry>();
            // Shared within one lifetime scope, distinct across scopes.
            builder.RegisterType<Guidance>().As<IGuidance>().InstancePerLifetimeScope();
            // AsSelf exposes handlers only by their concrete type, not through the handler
            // interface.
            builder.RegisterAssemblyTypes(ThisAssembly).AssignableTo<IServerActionHandler>().AsSelf();
            builder.RegisterAssemblyTypes(ThisAssembly).AssignableTo<IWorkerActionHandler>().AsSelf();
        }
    }
}
