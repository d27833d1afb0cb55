/*
 * Request contract identifying a project's variable set by space ID and project ID.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    public interface IGetProjectVariableSetRequest
    {
        SpaceId SpaceId { get; set; }
        ProjectId ProjectId { get; set; }
    }
}
