/*
 * Request for one project's variable set as stored in the database, scoped to a space. It shares
 * IGetProjectVariableSetRequest with the Git variant and is answered by
 * GetProjectVariableSetInDatabaseResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetProjectVariableSetInDatabaseRequest: IGetProjectVariableSetRequest, IRequest<GetProjectVariableSetInDatabaseRequest, GetProjectVariableSetInDatabaseResponse>, ISpaceScoped
    {
        /// <summary>
        /// Leaves both ids null behind their null-forgiving initializers, so code outside the type
        /// hierarchy has to use the public constructor.
        /// </summary>
        protected GetProjectVariableSetInDatabaseRequest() {
        }
        
        public GetProjectVariableSetInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        
        [Required]
        public ProjectId ProjectId { get; set; } = null!;
    }
}
