/*
 * Lets Feed values be stored and read back as their concrete classes by giving the inherited-class
 * converter base a fixed table from FeedType strings to Feed subclasses, with FeedType as the
 * discriminating property.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Npm;
using Octopus.Core.Model.Oci;
using Octopus.Core.Model.S3;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class FeedConverter: InheritedClassConverter<Feed>
    {
        /// <summary>
        /// Keys are the exact strings expected in the FeedType property. The table is static and
        /// shared by all instances, so a new feed class needs an entry here before its FeedType
        /// string can be mapped to it.
        /// </summary>
        static readonly IDictionary<string, Type> mappings = new Dictionary<string, Type>
        {
            { "BuiltIn", typeof(Model.Feeds.BuiltInFeed) },
            { "NuGet", typeof(NuGetFeed) },
            { "Docker", typeof(DockerFeed) },
            { "Maven", typeof(MavenFeed) },
            { "OctopusProject", typeof(OctopusProjectFeed) },
            { "GitHub", typeof(GitHubFeed) },
            { "Helm", typeof(HelmFeed) },
            { "OciRegistry", typeof(OciRegistryFeed) },
            { "AwsElasticContainerRegistry", typeof(AwsElasticContainerRegistryFeed) },
            { "S3", typeof(S3Feed) },
            { "AzureContainerRegistry", typeof(AzureContainerRegistryFeed) },
            { "GoogleContainerRegistry", typeof(GoogleContainerRegistryFeed) },
            { "ArtifactoryGeneric", typeof(ArtifactoryGenericFeed) },
            { "Npm", typeof(NpmFeed) },
            { "GcsStorage", typeof(GcsStorageFeed) }
        };

        protected override IDictionary<string, Type> DerivedTypeMappings => mappings;
        
        /// <summary>
        /// nameof(Feed.FeedType) yields "FeedType" and follows a rename of that member.
        /// </summary>
        protected override string TypeDesignatingPropertyName => nameof(Feed.FeedType);
    }
}
