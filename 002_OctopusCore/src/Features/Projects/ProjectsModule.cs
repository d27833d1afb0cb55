/*
 * Autofac module for the projects feature. It registers the validation rules, template variable
 * services, Git resource retrieval and the mappers that turn channels, projects and deployment
 * settings into resources.
 */
using Autofac;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.Projects.Bff;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;

namespace Octopus.Core.Features.Projects;

public class ProjectsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Types registered AsSelf with InstancePerLifetimeScope resolve by their concrete type and
        // share one instance within each lifetime scope.
        builder.RegisterType<GitResourceReferencesMustBeSpecifiedRule>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ReleaseCreationStrategyWillBeUpdatedRule>().AsSelf().InstancePerLifetimeScope();

        builder.RegisterType<TemplateVariableResourceLoader>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ScopedTemplateVariableService>().AsSelf().InstancePerLifetimeScope();

        // Registered under both its interface and its concrete type; because this is one
        // registration, both resolve to the same instance within a scope.
        builder.RegisterType<GitReferenceMustPassChannelRules>().As<IGitReferenceMustPassChannelRules>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<GitCommitMustBeReachableFromGitReference>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<SelectedGitResourcesMustPassChannelRules>().As<ISelectedGitResourcesMustPassChannelRules>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<SelectedPackagesPassChannelRules>().As<ISelectedPackagesPassChannelRules>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ValidateChannelRules>().AsSelf().InstancePerLifetimeScope();

        builder.RegisterType<GitResourcesForGitDependencyRetriever>().AsSelf().InstancePerLifetimeScope();
        // These three mappers have no lifetime call, so Autofac's default applies: a new instance
        // for each resolution. They resolve only through their interfaces, not their concrete
        // types.
        builder.RegisterType<CreateChannelResourceFromChannel>().As<ICreateChannelResourceFromChannel>();
        builder.RegisterType<CreateProjectResourceFromProject>().As<ICreateProjectResourceFromProject>();
        builder.RegisterType<CreateDeploymentSettingsResourceFromDeploymentSettings>().As<ICreateDeploymentSettingsResourceFromDeploymentSettings>();
    }
}
