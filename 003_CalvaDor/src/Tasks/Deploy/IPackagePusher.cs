/*
 * Declares sending a stored package to an endpoint, with a force-upload flag and a log.
 */
namespace CalvaDor.Tasks.Deploy
{
    using Core.Model;
    using Shared.Activities;
    using Shared.Packages;

    public interface IPackagePusher
    {
        void Push(StoredPackage package, MachineEndpoint destination, bool forceUpload, IActivityLog log);
    }
}
