/*
 * Defines the request and response message contracts for listing channels in a space. V1 searches
 * the whole space and can filter by ids and partial name. V2 is required to name one project and
 * filters by partial name only. Both requests accept optional Skip and Take paging, checked by the
 * pagination attributes. Each response wraps a ResourceCollection of ChannelResource.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    /// <summary>
    /// This is the space-wide request. Only SpaceId is required; the other properties narrow or
    /// page the result.
    /// </summary>
    [MessageContract]
    public class GetChannelsRequestV1 : IRequest<GetChannelsRequestV1, GetChannelsResponseV1>, IOptionalPaginationRequest, ISpaceScoped
    {
        /// <summary>
        /// Code outside the type hierarchy must use the constructor that takes a SpaceId, so the
        /// required space is supplied up front.
        /// </summary>
        protected GetChannelsRequestV1()
        {
        }

        public GetChannelsRequestV1(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Space ID to scope the route
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// This optional id filter is described to clients as a comma separated list.
        /// </summary>
        [Optional]
        [Description("Comma separated list of Ids")]
        public ChannelId[]? Ids { get; set; }

        /// <summary>
        /// The description promises a contains-style match rather than an exact name match.
        /// </summary>
        [Optional]
        [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
        public string? PartialName { get; set; }

        /// <summary>
        /// Skip and Take are nullable so a request can leave out paging, and their limits rest with
        /// the validator attributes.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    /// <summary>
    /// This is the project-scoped version. The public constructor sets both required ids together.
    /// </summary>
    [MessageContract]
    public class GetChannelsRequestV2 : IRequest<GetChannelsRequestV2, GetChannelsResponseV2>, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetChannelsRequestV2()
        {
        }

        public GetChannelsRequestV2(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        /// <summary>
        /// Space ID to scope the route
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Id of the project to get channels for
        /// </summary>
        [Required]
        [Description("ID of the Project")]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// The same contains-style name filter is kept here, but this request has no Ids filter.
        /// </summary>
        [Optional]
        [Description("A partial or complete name to limit the set of retrieved Tenants to. This will perform a \"contains\" style match against the supplied name or name-fragment")]
        public string? PartialName { get; set; }

        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    /// <summary>
    /// Channels is marked required, but only the public constructor assigns it.
    /// </summary>
    [MessageContract]
    public class GetChannelsResponseV1
    {
        public GetChannelsResponseV1(ResourceCollection<ChannelResource> channels)
        {
            this.Channels = channels;
        }

        protected GetChannelsResponseV1()
        {
        }

        /// <summary>
        /// The null! initializer silences nullable warnings, so an instance made through the
        /// protected constructor holds null here until Channels is assigned.
        /// </summary>
        [Required]
        public ResourceCollection<ChannelResource> Channels { get; set; } = null!;
    }

    /// <summary>
    /// This has the same shape as the V1 response but is a separate type, so each request version
    /// pairs with its own response through IRequest.
    /// </summary>
    [MessageContract]
    public class GetChannelsResponseV2
    {
        protected GetChannelsResponseV2()
        {
        }

        public GetChannelsResponseV2(ResourceCollection<ChannelResource> channels)
        {
            this.Channels = channels;
        }

        [Required]
        public ResourceCollection<ChannelResource> Channels { get; set; } = null!;
    }
}
