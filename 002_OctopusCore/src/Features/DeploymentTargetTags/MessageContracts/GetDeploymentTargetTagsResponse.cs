/*
 * Response contract that pairs the returned deployment target tag resources with an integer Count.
 * Both are marked required, and the constructor sets both.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts
{
	[MessageContract]
	public class GetDeploymentTargetTagsResponse
	{
		public GetDeploymentTargetTagsResponse(IReadOnlyCollection<DeploymentTargetTagResource> deploymentTargetTags, int count)
		{
			DeploymentTargetTags = deploymentTargetTags;
			Count = count;
		}

		[Required] 
		public IReadOnlyCollection<DeploymentTargetTagResource> DeploymentTargetTags { get; set; }
		
		[Required]
		public int Count { get; set; }
	}
}
