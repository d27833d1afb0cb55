using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A simple string object representing a package name. Using the named type should allow using the compiler to tell what
    /// representation to expect.
    /// </summary>
    public class PackageId : CaseInsensitiveStringTinyType
    {
        public PackageId(string value) : base(value)
        {
        }
    }
}
