/*
 * Response to the git-ref tag request, wrapping a `ResourceCollection` of `GitTagResource`.
 * `Resource` is null after the protected constructor runs, and the public constructor stores the
 * given collection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    [MessageContract]
    public class GetTagsForGitDependencyBffInGitResponse
    {
        protected GetTagsForGitDependencyBffInGitResponse()
        {
        }

        public GetTagsForGitDependencyBffInGitResponse(ResourceCollection<GitTagResource> resource)
        {
            Resource = resource;
        }

        [Required]
        public ResourceCollection<GitTagResource> Resource { get; set; } = null!;
    }
}
