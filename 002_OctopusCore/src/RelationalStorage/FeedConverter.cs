/*
 * Configures the inherited-class converter for Feed, where the FeedType property value picks one
 * of eight concrete feed types from a static table.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Security.MasterKey;
using Nevermore.Mapping;

namespace Octopus.Core.RelationalStorage
{
    public class FeedConverter : OctopusInheritedClassConverter<Feed>
    {
        /// <summary>
        /// Keys are matched against the FeedType value, and this static table is shared by every
        /// converter instance.
        /// </summary>
        static readonly IDictionary<string, Type> Mappings = new Dictionary<string, Type>
        {
            {"BuiltIn", typeof(BuiltInFeed)},
            {"NuGet", typeof(NuGetFeed)},
            {"Docker", typeof(DockerFeed)},
            {"Maven", typeof(MavenFeed)},
            {"OctopusProject", typeof(OctopusProjectFeed)},
            {"GitHub", typeof(GitHubFeed)},
            {"Helm", typeof(HelmFeed)},
            {"AwsElasticContainerRegistry", typeof(AwsElasticContainerRegistryFeed)}
        };

        /// <summary>
        /// Unlike EndpointConverter, this passes the RelationalMappings it receives through to the
        /// base converter.
        /// </summary>
        public FeedConverter(
            IMasterKeyEncryption masterKey,
            RelationalMappings relationalMappings) : base(masterKey, relationalMappings)
        {
        }

        protected override IDictionary<string, Type> DerivedTypeMappings => Mappings;
        protected override string TypeDesignatingPropertyName => "FeedType";
    }
}
