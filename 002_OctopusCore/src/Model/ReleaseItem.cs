/*
 * Holds a read-only identifier plus a NuGet package id and version for one release entry.
 */
namespace Octopus.Core.Model
{
    public class ReleaseItem
    {
        public int Id
        {
            get;
            // Only this class or a subclass can assign Id.
            protected set;
        }
        public string NuGetPackageId
        {
            get;
            set;
        }
        public string NugetPackageVersion
        {
            get;
            set;
        }
    }
}
