/*
 * Resource keyed by a ProjectIntentsId that records answers about one project in a space. Space
 * and project ids are required. The group, VCS flag, application type, build server, deployment
 * and package locations and runbook-only flag are marked optional.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Contracts;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources
{
    public class ProjectIntentsResource : Resource<ProjectIntentsId>, IHaveSpaceResource
    {
        [Required] public SpaceId SpaceId { get; set; }
        [Required] public ProjectId ProjectId { get; set; }

        [Optional]
        public ProjectGroupId ProjectGroupId { get; set; }
        
        /// <summary>
        /// Nullable, so a missing answer (null) stays distinct from an explicit false; RunbookOnly
        /// works the same way.
        /// </summary>
        [Optional]
        public bool? IsVcsProject { get; set; }
        
        [Optional]
        public string ApplicationType { get; set; }
        
        [Optional]
        public string BuildServer { get; set; }
        
        [Optional]
        public string DeploymentLocation { get; set; }
        
        [Optional]
        public string PackageLocation { get; set; }
        
        [Optional]
        public bool? RunbookOnly { get; set; }
    }
}
