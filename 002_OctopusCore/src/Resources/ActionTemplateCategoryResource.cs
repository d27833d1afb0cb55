using CalvaDor.MessageContracts;
using Newtonsoft.Json;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// Categories used to organize the official, built-in action templates
    /// </summary>
    public class ActionTemplateCategoryResource : IResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Defaults to zero until set. The type enforces no range.
        /// </summary>
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Null until set; nothing in this type fills it.
        /// </summary>
        public LinkCollection Links { get; set; }
    }
}
