using Autofac;

namespace Octopus.Core.Packages
{
    /// <summary>
    /// Registers the package cache that the feeds keep their downloaded packages in: the cache in
    /// the shared directory that every node of the cluster uses, one for the whole process.
    /// </summary>
    public class PackageCacheModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ClusterWidePackageCache>().As<IPackageCache>().SingleInstance();
            // Picks the extractor by the file's extension, so it also serves callers that ask for any IPackageExtractor.
            builder.RegisterType<Extraction.GenericPackageExtractor>().As<Extraction.IGenericPackageExtractor>().As<Extraction.IPackageExtractor>();
        }
    }
}
