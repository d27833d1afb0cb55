/*
 * Registers AdHocScriptTaskService with Autofac so that resolving IAdHocScriptTaskService yields
 * that implementation.
 */
using Autofac;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    public class AdHocScriptModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<AdHocScriptTaskService>().As<IAdHocScriptTaskService>();
        }
    }
}
