/*
 * JSON serializer for the icon resources, built on the base serializer with default Newtonsoft
 * settings.
 */
using Newtonsoft.Json;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons
{
    public class IconLoaderSerializer: OctopusJsonSerializer
    {
        public IconLoaderSerializer() : base(new JsonSerializerSettings())
        {
        }
    }
}
