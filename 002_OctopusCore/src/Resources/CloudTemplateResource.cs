/*
 * Resource that carries a cloud template's body as one string.
 */
using Newtonsoft.Json;
using Octopus.Data.Resources;

namespace Octopus.Core.Resources
{
    public class CloudTemplateResource : Resource
    {
        public string Template { get; set; }
    }
}
