/*
 * Holds the services that upgrade scripts may take as constructor dependencies. AddToContainer
 * registers these same instances in each per-script container.
 */
using Autofac;
using Octopus.Core.Util;
using Octopus.Shared.Util;

namespace Octopus.Core.Initialization
{
    public class DatabaseUpgradeScriptDependencies
    {
        readonly IHomeDirectoryPathConverter homeDirectoryPathConverter;
        readonly IOctopusFileSystem octopusFileSystem;

        public DatabaseUpgradeScriptDependencies(IHomeDirectoryPathConverter homeDirectoryPathConverter, IOctopusFileSystem octopusFileSystem)
        {
            this.homeDirectoryPathConverter = homeDirectoryPathConverter;
            this.octopusFileSystem = octopusFileSystem;
        }

        /// <summary>
        /// The script's constructor can only ask for the services registered here, beyond its own
        /// type. Any new dependency has to be added to this method.
        /// </summary>
        public void AddToContainer(ContainerBuilder upgradeScriptContainerBuilder)
        {
            upgradeScriptContainerBuilder.RegisterInstance(octopusFileSystem).As<IOctopusFileSystem>();
            upgradeScriptContainerBuilder.RegisterInstance(homeDirectoryPathConverter).As<IHomeDirectoryPathConverter>();
        }
    }
}
