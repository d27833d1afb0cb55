/*
 * Stands in for a code-based upgrade script inside the SQL script list. It passes itself off as a
 * SqlScript named after the script type with ".cs" added, so it sorts with the SQL scripts, and it
 * builds the real script only when run. Execute makes a short-lived Autofac container with the
 * allowed dependencies and the script type, resolves the script, runs it, and disposes the
 * container.
 */
using System;
using System.Data;
using Autofac;
using Autofac.Core;
using DbUp.Engine;
using DbUp.Engine.Output;

namespace Octopus.Core.Initialization
{
    class DbCommandUpgradeScriptResolver : SqlScript, IDbCommandUpgradeScript
    {
        readonly Type scriptType;
        readonly DatabaseUpgradeScriptDependencies dependencies;
        public DbCommandUpgradeScriptResolver(Type scriptType, DatabaseUpgradeScriptDependencies dependencies) : base(scriptType.FullName + ".cs", null)
        {
            this.scriptType = scriptType;
            this.dependencies = dependencies;
        }

        /// <summary>
        /// Throws on purpose: these scripts run through Execute and have no SQL text.
        /// </summary>
        public sealed override string Contents => throw new InvalidOperationException($"{nameof(DbCommandUpgradeScriptResolver)} scripts provide an {nameof(Execute)}(Func<{nameof(IDbCommand)}>) method so the Contents property getter should never be called. Otherwise it indicates we are holding something wrong.");

        public void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var containerBuilder = new ContainerBuilder();
            dependencies.AddToContainer(containerBuilder);
            // Each run gets a new container, so no instance is shared between runs.
            containerBuilder.RegisterType(scriptType).As<IDbCommandUpgradeScript>();
            using (var container = containerBuilder.Build())
            {
                try
                {
                    container.Resolve<IDbCommandUpgradeScript>().Execute(commandFactory, log);
                }
                catch (DependencyResolutionException ex)
                {
                    throw new UpgradeScriptResolutionException(scriptType, ex);
                }
            }
        }

        /// <summary>
        /// Makes the interface Name match the SqlScript name used for sorting.
        /// </summary>
        string IDbCommandUpgradeScript.Name => base.Name;
    }
}
