using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Identifier of a stored build information record (a package version's build details).
    /// </summary>
    public class BuildInformationId : CaseInsensitiveStringTinyType
    {
        public BuildInformationId(string value) : base(value)
        {
        }
    }
}
