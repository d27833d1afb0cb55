/*
 * Maps the feed type of a modify-feed command to the concrete command class, through
 * InheritedClassConverter. It mirrors the create-feed converter: it has the same fifteen feed
 * types and the same NuGet default, but uses the Modify command classes.
 */
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.JsonConverters;
using System;
using System.Collections.Generic;

namespace Octopus.Core.Serialization.Json;

public class ModifyFeedCommandConverter : InheritedClassConverter<ModifyFeedCommand, FeedType>
{
    /// <summary>
    /// A feed type needs an entry here as well as in the create-feed table, because the two tables
    /// are kept separately.
    /// </summary>
    static readonly IDictionary<FeedType, Type> FeedTypeMappings = new Dictionary<FeedType, Type>
    {
        { FeedType.NuGet, typeof(ModifyNugetFeedCommand) },
        { FeedType.Docker, typeof(ModifyDockerFeedCommand) },
        { FeedType.Maven, typeof(ModifyMavenFeedCommand) },
        { FeedType.GitHub, typeof(ModifyGitHubFeedCommand) },
        { FeedType.Helm, typeof(ModifyHelmFeedCommand) },
        { FeedType.OciRegistry, typeof(ModifyOciRegistryFeedCommand) },
        { FeedType.AwsElasticContainerRegistry, typeof(ModifyAwsElasticContainerRegistryFeedCommand) },
        { FeedType.OctopusProject, typeof(ModifyOctopusProjectFeedCommand) },
        { FeedType.BuiltIn, typeof(ModifyBuiltInFeedCommand) },
        { FeedType.S3, typeof(ModifyS3FeedCommand) },
        { FeedType.AzureContainerRegistry, typeof(ModifyAzureContainerRegistryFeedCommand) },
        { FeedType.GoogleContainerRegistry, typeof(ModifyGoogleContainerRegistryFeedCommand) },
        { FeedType.ArtifactoryGeneric, typeof(ModifyArtifactoryGenericFeedCommand) },
        { FeedType.Npm, typeof(ModifyNpmFeedCommand) },
        { FeedType.GcsStorage, typeof(ModifyGcsStorageFeedCommand) }
    };

    /// <summary>
    /// The default is the NuGet modify command, which is also the NuGet entry's type.
    /// </summary>
    static readonly Type defaultType = typeof(ModifyNugetFeedCommand);
    protected override Type DefaultType { get; } = defaultType;

    protected override IDictionary<FeedType, Type> DerivedTypeMappings => FeedTypeMappings;
    /// <summary>
    /// Using nameof ties the discriminator name to the FeedType property.
    /// </summary>
    protected override string TypeDesignatingPropertyName => nameof(ModifyFeedCommand.FeedType);
}
