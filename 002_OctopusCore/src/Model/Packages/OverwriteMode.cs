/*
 * What to do when a package already exists; FailIfExists is the zero value.
 */
namespace Octopus.Core.Model.Packages
{
    public enum OverwriteMode
    {
        FailIfExists,
        OverwriteExisting,
        IgnoreIfExists
    }
}
