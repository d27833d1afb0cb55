/*
 * Registers the Git runbook run plan builder with Autofac so that each lifetime scope resolves one
 * shared instance.
 */
using Autofac;

namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks
{
    public class CreateGitRunbookModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GitRunbookRunPlanBuilder>().As<IGitRunbookRunPlanBuilder>().InstancePerLifetimeScope();
        }
    }
}
