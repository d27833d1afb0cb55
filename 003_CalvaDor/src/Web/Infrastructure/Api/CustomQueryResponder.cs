/*
 * Empty base class that ties each custom query responder to its own CustomQueryResponseDescriptor
 * through the self-referencing type parameter.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract class CustomQueryResponder<TImplementation> : Responder<CustomQueryResponseDescriptor<TImplementation>>
        where TImplementation : CustomQueryResponder<TImplementation>
    {
    }
}
