/*
 * Reply to GetProjectsByLifecycleRequest, holding the projects as a list of ProjectResource.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetProjectsByLifecycleResponse
    {
        /// <summary>
        /// Starts with an empty list, so Projects is not null on this path. The public constructor
        /// stores the given list reference as passed.
        /// </summary>
        protected GetProjectsByLifecycleResponse()
        {
            Projects = new List<ProjectResource>();
        }

        public GetProjectsByLifecycleResponse(IList<ProjectResource> projects)
        {
            Projects = projects;
        }
        
        [Required]
        public IList<ProjectResource> Projects { get; set; }
    }
}
