/*
 * Space-scoped project group resource with a name, description, slug, retention policy id and the
 * environment ids it references.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Projects
{
    public class ProjectGroupResource : Resource<string>, INamedResource, IHaveSpaceResource, IHaveSlugResource
    {
        /// <summary>
        /// Starts EnvironmentIds as an empty collection, so callers can add to it without a null
        /// check.
        /// </summary>
        public ProjectGroupResource()
        {
            EnvironmentIds = new ReferenceCollection();
        }
        
        public string Name { get; set; }
        public string Description { get; set; }
        
        public ReferenceCollection EnvironmentIds { get; set; }
        public string RetentionPolicyId { get; set; }
        
        public SpaceId SpaceId { get; set; }
        
        public string Slug { get; set; }
    }
}
