/*
 * Says where a package is acquired: server, execution target, or nowhere.
 */
namespace Octopus.Core.Resources
{
    public enum PackageAcquisitionLocation
    {
        Server,
        ExecutionTarget,
        NotAcquired
    }
}
