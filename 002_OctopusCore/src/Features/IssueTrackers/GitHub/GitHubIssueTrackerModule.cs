/*
 * Registers the GitHub issue-tracker services with Autofac. Stores, settings provider and tracker
 * share one instance per lifetime scope, while commands, parser, link mapper and client are
 * created fresh per resolve.
 */
using Autofac;
using Octokit;
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;
using Octopus.Core.Features.IssueTrackers.GitHub.WorkItems;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Extensions.WorkItems;
using Serilog;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

public class GitHubIssueTrackerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<GitHubConfigurationStore>().As<IGitHubConfigurationStore>().InstancePerLifetimeScope();
        builder.RegisterType<GitHubConfigurationSettingsProvider>().As<IGitHubConfigurationSettings, IConfigurationSettingsProvider>().InstancePerLifetimeScope();
        builder.RegisterType<GitHubIssueTracker>().As<IIssueTracker>().InstancePerLifetimeScope();
        builder.RegisterType<GitHubConfigureCommands>().As<IContributeToConfigureCommand>().InstancePerDependency();
        builder.RegisterType<CommentParser>().AsSelf().InstancePerDependency();
        builder.RegisterType<GitHubWorkItemLinkMapper>().As<IWorkItemLinkMapper>().InstancePerDependency();
        
        // Each resolve builds a new client from the credentials and enabled flag stored at that
        // moment, so configuration changes apply to later resolves.
        builder.Register(GetGitHubClient)
               .As<IGitHubClient>()
               .InstancePerDependency();
    }

    IGitHubClient GetGitHubClient(IComponentContext componentContext)
    {
        var configurationStore = componentContext.Resolve<IGitHubConfigurationStore>();
        var octopusHttpClientFactory = componentContext.Resolve<IOctopusHttpClientFactory>();
        var logger = componentContext.Resolve<ILogger>();

        // Because the stored enabled flag is passed through, resolving IGitHubClient while the
        // tracker is disabled throws InvalidOperationException from the factory.
        return IssueTrackerGitHubClientFactory.GetGitHubClient(
            configurationStore.GetUsername(),
            configurationStore.GetPassword(),
            configurationStore.GetIsEnabled(),
            octopusHttpClientFactory,
            logger);
    }
}
