/*
 * Accepts a notice, as a PackagePushedEvent, that a package was pushed.
 */
namespace CalvaDor.Communications.Packages
{
    public interface IPackageEvaluator
    {
        void NotifyPackagePushed(PackagePushedEvent message);
    }
}
