/*
 * Autofac module registering the template creators and the variable loader. ReleaseTemplateCreator
 * gets a new instance per resolution, RunbookSnapshotTemplateResourceCreator one per lifetime
 * scope, and VariableLoader is exposed only as IVariableLoader.
 */
using Octopus.Core.Features.Variables;
using Autofac;

namespace Octopus.Core.Features.DeploymentProcesses
{
    public class ReleaseTemplatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ReleaseTemplateCreator>().InstancePerDependency();
            builder.RegisterType<TemplatePackageCreator>();
            builder.RegisterType<VersionTemplateCreator>();
            builder.RegisterType<TemplateGitResourceCreator>();
            builder.RegisterType<RunbookSnapshotTemplateResourceCreator>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<VariableLoader>().As<IVariableLoader>();
        }
    }
}
