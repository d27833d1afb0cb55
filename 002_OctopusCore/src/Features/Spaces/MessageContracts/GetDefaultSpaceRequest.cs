/*
 * Request with no inputs that asks for the default space. Its response marks DefaultSpace as
 * optional, so callers must handle a response that holds no space.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class GetDefaultSpaceRequest : IRequest<GetDefaultSpaceRequest, GetDefaultSpaceResponse>
    {

    }

    [MessageContract]
    public class GetDefaultSpaceResponse
    {
        [Optional] public SpaceResource DefaultSpace { get; set; }
    }
}
