// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Autofac;

namespace Octopus.Shared.Util;

/// <summary>Registers the disk (<see cref="OctopusPhysicalFileSystem"/>) as the program's <see cref="IOctopusFileSystem"/>.</summary>
public class OctopusFileSystemModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<OctopusPhysicalFileSystem>().As<IOctopusFileSystem>();
    }
}
