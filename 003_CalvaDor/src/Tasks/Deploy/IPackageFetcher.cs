/*
 * Declares how one package version is fetched from a feed into a local FetchedPackage.
 */
namespace CalvaDor.Tasks.Deploy
{
    public interface IPackageFetcher
    {
        FetchedPackage Fetch(string feed, string packageId, string version);
    }
}
