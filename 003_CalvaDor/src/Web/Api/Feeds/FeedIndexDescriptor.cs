/*
 * Serves feed resources for three read endpoints: a paged index sorted by Name, a full list, and a
 * single-item load. Each descriptor is built around its own nested responder. Every responder
 * sends the outgoing resources through FeedReMapper.Remap, using the caller's Octopus client
 * version and the injected space partition definition. The only feed that can change shape is the
 * built-in one, which may come back in a reduced legacy NuGet form so that older clients get what
 * they expect.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.Core.Model.Feed;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Versioning.Semver;

namespace CalvaDor.Web.Api.Feeds
{
    public class FeedIndexDescriptor : IndexResponseDescriptor<Feed, FeedResource>
    {
        public FeedIndexDescriptor()
            : base("Name", false, typeof(FeedIndexResponder))
        { }

        public class FeedIndexResponder : Responder
        {
            private readonly SpacePartitionsDefinition spacePartitionsDefinition;

            public FeedIndexResponder(IOctopusRelationalTransaction transaction, RouteProvider routeProvider, SpacePartitionsDefinition spacePartitionsDefinition) : base(transaction, routeProvider)
            {
                this.spacePartitionsDefinition = spacePartitionsDefinition;
            }

            /// <summary>
            /// Applied to each resource in the current page. It is the same remap that the list and
            /// load responders use, so all three endpoints return the same shape for the same
            /// caller.
            /// </summary>
            protected override FeedResource RemapResource(FeedResource resource)
                => FeedReMapper.Remap(resource, CallerOctopusClientVersion, spacePartitionsDefinition);
        }
    }
    
    public class FeedListDescriptor : ListAllResponseDescriptor<Feed, FeedResource>
    {
        public FeedListDescriptor()
            : base("Name", typeof(FeedListResponder))
        {
        }

        public class FeedListResponder : Responder
        {
            private readonly SpacePartitionsDefinition spacePartitionsDefinition;

            public FeedListResponder(IOctopusRelationalTransaction transaction,SpacePartitionsDefinition spacePartitionsDefinition) : base(transaction)
            {
                this.spacePartitionsDefinition = spacePartitionsDefinition;
            }

            /// <summary>
            /// The remap is lazy: it runs for each feed as the sequence is enumerated, not when
            /// this method returns.
            /// </summary>
            protected override IEnumerable<FeedResource> RemapResources(IEnumerable<FeedResource> resources)
                => resources.Select(resource => FeedReMapper.Remap(resource, CallerOctopusClientVersion, spacePartitionsDefinition));
        }
    }
    
    public class FeedLoadResponseDescriptor : LoadResponseDescriptor<Feed, FeedResource>
    {
        public FeedLoadResponseDescriptor() : base(typeof(FeedLoadResponder))
        { }
        
        public class FeedLoadResponder : LoadResponder
        {
            private readonly SpacePartitionsDefinition spacePartitionsDefinition;
            
            public FeedLoadResponder(IOctopusRelationalTransaction transaction, SpacePartitionsDefinition spacePartitionsDefinition) : base(transaction)
            {
                this.spacePartitionsDefinition = spacePartitionsDefinition;
            }

            protected override FeedResource RemapResource(FeedResource resource) 
                => FeedReMapper.Remap(resource, CallerOctopusClientVersion, spacePartitionsDefinition);
        }
    }

    public static class FeedReMapper
    {
        /// <summary>
        /// Extension method that returns the resource unchanged or a replacement; it never modifies
        /// the input.
        /// </summary>
        public static FeedResource Remap(this FeedResource resource, Maybe<SemanticVersion> callerOctopusClientVersion, SpacePartitionsDefinition spacePartitionsDefinition)
        {
            bool ShouldReturnLegacyNuGetFeedResource()
            {
                // Only the built-in feed is ever downgraded; every other feed id falls through to
                // false.
                if (resource.Id == Feed.BuiltIn)
                {
                    // When the caller sent a client version, legacy is chosen only below 5.0.0.
                    // For example, 4.2.0 gives true and 5.1.0 gives false. When no version is
                    // known, legacy is chosen only if the server uses a single unpartitioned
                    // space.
                    return callerOctopusClientVersion.SelectValueOr(
                        version => version.Version < new SemanticVersion("5.0.0").Version,
                        spacePartitionsDefinition.SpaceSelection == SpaceSelection.SingleUnpartitioned
                    );
                }

                return false;
            }

            if (!ShouldReturnLegacyNuGetFeedResource())
            {
                return resource; // no changes
            }

            // The legacy form copies only Id, Name and Links and sets a fixed FeedUri. Any other
            // properties of the original resource are dropped.
            return new NuGetFeedResource
            {
                Id = resource.Id,
                Name = resource.Name,
                FeedUri = "octopus://",
                Links = resource.Links
            };
        }
    }
}
