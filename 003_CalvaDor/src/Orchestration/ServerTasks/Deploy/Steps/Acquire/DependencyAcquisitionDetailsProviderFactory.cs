/*
 * Picks the acquisition-details provider for a dependency by its runtime identity type.
 * PackageIdentity gets a feed-aware package provider, GitResourceIdentity gets a git provider, and
 * any other type throws.
 */
using System;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class DependencyAcquisitionDetailsProviderFactory
{
    readonly IPackageFeedProvider packageFeedProvider;

    public DependencyAcquisitionDetailsProviderFactory(IPackageFeedProvider packageFeedProvider)
    {
        this.packageFeedProvider = packageFeedProvider;
    }

    public IDependencyAcquisitionDetailsProvider GetProvider(DependencyIdentity identity)
    {
        // A null identity matches neither type pattern and falls to the discard arm. There
        // identity.GetType() throws NullReferenceException instead of the descriptive exception.
        return identity switch
        {
            PackageIdentity pkgIdentity => new PackageAcquisitionDetailsProvider(pkgIdentity, packageFeedProvider),
            GitResourceIdentity gitIdentity => new GitResourceAcquisitionDetailsProvider(gitIdentity),
            _ => throw new Exception(
                "Unsupported dependency identity type (" + identity.GetType().Name + ") was provided.")
        };
    }
}
