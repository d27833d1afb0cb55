/*
 * Registers Exporter and Importer with Autofac, each under its own type and under every interface
 * it implements, so callers can depend on IImporter.
 */
using Autofac;

namespace CalvaDor.Storage.ImportExport
{
    public class ImportExportModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<Exporter>()
                .AsSelf()
                .AsImplementedInterfaces();

            builder.RegisterType<Importer>()
                .AsSelf()
                .AsImplementedInterfaces();
        }
    }
}
