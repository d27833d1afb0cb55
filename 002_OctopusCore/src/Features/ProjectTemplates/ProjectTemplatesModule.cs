/*
 * Registers the project template services with Autofac. The three resource mappers and the
 * snapshot loader are resolved through their interfaces. The version service, the parameter
 * validator and the license checker are resolved by their concrete types.
 */
using Autofac;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Mapping.Mappings.Projects;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ProjectTemplatesModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<CreateProjectTemplateResourceFromProjectTemplate>().As<ICreateProjectTemplateResourceFromProjectTemplate>();
            builder.RegisterType<CreateProjectTemplateVersionResourceFromProjectTemplateVersion>().As<ICreateProjectTemplateVersionResourceFromProjectTemplateVersion>();
            builder.RegisterType<CreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess>().As<ICreateProjectTemplateDeploymentProcessResourceFromProjectTemplateDeploymentProcess>();
            builder.RegisterType<ProjectTemplateVersionService>().AsSelf();
            builder.RegisterType<ProjectTemplateSnapshotLoader>().As<IProjectTemplateSnapshotLoader>();
            // No lifetime is set, so Autofac's default of a new instance per dependency applies;
            // its three document stores must also be resolvable from the container.
            builder.RegisterType<ProjectTemplateParameterValidator>().AsSelf();
            builder.RegisterType<ProjectTemplatesLicenseChecker>().AsSelf();
        }
    }
}
