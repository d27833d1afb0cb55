/*
 * An Autofac module that registers PackageNotesRetriever as the IPackageNotesRetriever service
 * with the default per-dependency lifetime.
 */
using Autofac;

namespace CalvaDor.Web.Api.Services
{
    public class NancyServicesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<PackageNotesRetriever>().As<IPackageNotesRetriever>();
        }
    }
}
