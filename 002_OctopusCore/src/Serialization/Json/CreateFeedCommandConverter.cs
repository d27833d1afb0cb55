/*
 * Maps the feed type carried by a create-feed command to the concrete command class to
 * deserialize. The shared InheritedClassConverter base does the work, and this class supplies
 * three things: the discriminator property name, the type table and a default type. The table is
 * static and read-only after construction, so all converter instances share it.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.JsonConverters;
using System;
using System.Collections.Generic;

namespace Octopus.Core.Serialization.Json;

public class CreateFeedCommandConverter : InheritedClassConverter<CreateFeedCommand, FeedType>
{
    /// <summary>
    /// There is one entry per supported feed type, fifteen in all. A FeedType with no entry here
    /// has no mapped create command, so a new feed type needs a row added.
    /// </summary>
    static readonly IDictionary<FeedType, Type> FeedTypeMappings = new Dictionary<FeedType, Type>
    {
        { FeedType.NuGet, typeof(CreateNugetFeedCommand) },
        { FeedType.Docker, typeof(CreateDockerFeedCommand) },
        { FeedType.Maven, typeof(CreateMavenFeedCommand) },
        { FeedType.GitHub, typeof(CreateGitHubFeedCommand) },
        { FeedType.Helm, typeof(CreateHelmFeedCommand) },
        { FeedType.OciRegistry, typeof(CreateOciRegistryFeedCommand) },
        { FeedType.AwsElasticContainerRegistry, typeof(CreateAwsElasticContainerRegistryFeedCommand) },
        { FeedType.OctopusProject, typeof(CreateOctopusProjectFeedCommand) },
        { FeedType.BuiltIn, typeof(CreateBuiltInFeedCommand) },
        { FeedType.S3, typeof(CreateS3FeedCommand) },
        { FeedType.AzureContainerRegistry, typeof(CreateAzureContainerRegistryFeedCommand) },
        { FeedType.GoogleContainerRegistry, typeof(CreateGoogleContainerRegistryFeedCommand) },
        { FeedType.ArtifactoryGeneric, typeof(CreateArtifactoryGenericFeedCommand) },
        { FeedType.Npm, typeof(CreateNpmFeedCommand) },
        { FeedType.GcsStorage, typeof(CreateGcsStorageFeedCommand) }
    };

    /// <summary>
    /// The default is the NuGet command, the same class the NuGet entry maps to.
    /// </summary>
    static readonly Type defaultType = typeof(CreateNugetFeedCommand);
    protected override Type DefaultType { get; } = defaultType;

    protected override IDictionary<FeedType, Type> DerivedTypeMappings => FeedTypeMappings;
    /// <summary>
    /// Using nameof keeps the discriminator name in step if the FeedType property is renamed.
    /// </summary>
    protected override string TypeDesignatingPropertyName => nameof(CreateFeedCommand.FeedType);
}
