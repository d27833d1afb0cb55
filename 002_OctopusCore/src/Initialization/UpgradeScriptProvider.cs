using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using DbUp.Engine;
using DbUp.Engine.Transactions;
using Octopus.Upgraders;

namespace Octopus.Core.Initialization
{
    /// <summary>
    /// Supplies the code upgrade scripts (concrete <see cref="UpgradeScript"/> classes) of exactly one
    /// namespace, looked for in the Core and Upgraders assemblies. Each script is built through a
    /// container that holds only the whitelisted upgrade script dependencies.
    /// </summary>
    public class UpgradeScriptProvider : IUpgradeScriptProvider
    {
        const string DefaultScriptNamespace = "Octopus.Core.UpgradeScripts";
        const string FastInitScriptName = "FastInit.sql";

        static readonly Assembly[] ScriptAssemblies = new[] { typeof(UpgradeScriptProvider).Assembly, typeof(UpgradeScript).Assembly }.Distinct().ToArray();

        readonly DatabaseUpgradeScriptDependencies dependencies;
        readonly string scriptNamespace;

        public UpgradeScriptProvider(DatabaseUpgradeScriptDependencies dependencies)
            : this(dependencies, DefaultScriptNamespace)
        {
        }

        public UpgradeScriptProvider(DatabaseUpgradeScriptDependencies dependencies, string scriptNamespace)
        {
            this.dependencies = dependencies;
            this.scriptNamespace = scriptNamespace;
        }

        /// <summary>
        /// Lists the scripts without touching the database, so the connection manager may be null.
        /// </summary>
        public IEnumerable<SqlScript> GetScripts(IConnectionManager connectionManager)
        {
            var scriptTypes = ScriptAssemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(UpgradeScript).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.Namespace == scriptNamespace)
                .ToArray();
            if (scriptTypes.Length == 0)
                return Array.Empty<SqlScript>();

            var containerBuilder = new ContainerBuilder();
            dependencies.AddToContainer(containerBuilder);
            foreach (var scriptType in scriptTypes)
                containerBuilder.RegisterType(scriptType).AsSelf();

            using var container = containerBuilder.Build();
            var scripts = new List<SqlScript>();
            foreach (var scriptType in scriptTypes)
            {
                try
                {
                    scripts.Add((UpgradeScript)container.Resolve(scriptType));
                }
                catch (Autofac.Core.DependencyResolutionException e)
                {
                    throw new UpgradeScriptResolutionException(scriptType, e);
                }
            }

            return scripts.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The script that builds a fresh database in one go: the FastInit.sql resource embedded under
        /// this provider's namespace, or null when no assembly carries one.
        /// </summary>
        public string? GetFastInitScript()
        {
            var resourceName = scriptNamespace + "." + FastInitScriptName;
            foreach (var assembly in ScriptAssemblies)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                    continue;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }

            return null;
        }
    }
}
