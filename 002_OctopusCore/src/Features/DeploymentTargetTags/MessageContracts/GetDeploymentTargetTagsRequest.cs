/*
 * Message contract for listing the deployment target tags of one space. It can optionally be
 * filtered by tag ids and machine ids, and optionally paged with Skip and Take. Both filters
 * default to empty arrays, not null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts
{
	[MessageContract]
	public class GetDeploymentTargetTagsRequest : IRequest<GetDeploymentTargetTagsRequest, GetDeploymentTargetTagsResponse>, IOptionalPaginationRequest, ISpaceScoped
	{
        [Optional]
        public IReadOnlyCollection<DeploymentTargetTagId> Tags { get; set; } = Array.Empty<DeploymentTargetTagId>();

        [Optional]
        public IReadOnlyCollection<string> MachineIds { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Because this constructor is protected, code outside the type and its subclasses must
        /// supply a SpaceId through the public constructor.
        /// </summary>
        protected GetDeploymentTargetTagsRequest()
        {
        }

        public GetDeploymentTargetTagsRequest(SpaceId spaceId)
        {
	        SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
	}
}
