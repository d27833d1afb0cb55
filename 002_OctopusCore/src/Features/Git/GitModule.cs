/*
 * Autofac module that registers the git ref resolver, the pull request client resolver and each
 * scanned pull request client factory, all with one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Features.Git.PullRequests;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace Octopus.Core.Features.Git;

public class GitModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<GitResourceGitRefResolver>()
            .As<IGitResourceGitRefResolver>()
            .InstancePerLifetimeScope();

        builder.RegisterType<GitVendorPullRequestClientResolver>()
            .As<IGitVendorPullRequestClientResolver>()
            .InstancePerLifetimeScope();

        // Every non-abstract scanned type that implements the factory interface is registered
        // under it, so all of them resolve as a set.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes)
            .Where(t => t.IsAssignableTo<IGitVendorPullRequestClientFactory>())
            .As<IGitVendorPullRequestClientFactory>().InstancePerLifetimeScope();
    }
}
