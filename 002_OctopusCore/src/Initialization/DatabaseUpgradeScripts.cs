/*
 * Groups the database upgrade scripts into the pre, schema, post and always-run phases that the
 * DbUp engine asks for, each as an IScriptProvider. Most phases read embedded T-SQL resources by
 * namespace through TransactSqlUpgradeScriptProvider. The schema phase also adds C# upgrade
 * scripts found by reflection, each wrapped so that it is built through its own Autofac container
 * when executed, plus the injected provider. Every property builds fresh providers on each read,
 * so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using DbUp.Engine;
using DbUp.Engine.Transactions;
using Octopus.Core.Modules;
using Octopus.Upgraders;

namespace Octopus.Core.Initialization
{
    public class DatabaseUpgradeScripts : IDatabaseUpgradeScripts
    {
        /// <summary>
        /// Pre, post and always-run T-SQL scripts are embedded in the assembly that defines
        /// IDbCommandUpgradeScript, while schema scripts live in the assembly that holds
        /// DatabaseUpgrader.
        /// </summary>
        static readonly Assembly OctopusUpgradersAssembly = typeof(IDbCommandUpgradeScript).Assembly;
        static readonly Assembly OctopusCoreAssembly = typeof(DatabaseUpgrader).Assembly;

        readonly DatabaseUpgradeScriptDependencies dependencies;
        readonly IUpgradeScriptProvider upgradeScriptProvider;

        public DatabaseUpgradeScripts(DatabaseUpgradeScriptDependencies dependencies)
            : this(dependencies, new UpgradeScriptProvider(dependencies))
        {
        }

        /// <summary>
        /// Lets a subclass supply its own provider for schema scripts and the fast init script; the
        /// public constructor passes a new UpgradeScriptProvider built from the same dependencies.
        /// </summary>
        protected DatabaseUpgradeScripts(DatabaseUpgradeScriptDependencies dependencies, IUpgradeScriptProvider upgradeScriptProvider)
        {
            this.dependencies = dependencies;
            this.upgradeScriptProvider = upgradeScriptProvider;
        }

        public IScriptProvider PreUpgradeScripts =>
            new TransactSqlUpgradeScriptProvider(OctopusUpgradersAssembly, "Octopus.Upgraders.UpgradeScriptsPre");

        public IScriptProvider SchemaUpgradeScripts
        {
            get
            {
                // Embedded .sql resources and C# script classes are selected with the same
                // namespace string, and the injected provider is added as a third source.
                var coreSchemaProvider = new TransactSqlUpgradeScriptProvider(OctopusCoreAssembly, "Octopus.Core.UpgradeScripts");
                var legacySchemaProvider = new LegacyUpgradeScriptProvider(OctopusCoreAssembly, "Octopus.Core.UpgradeScripts", dependencies);
                return new CompositeUpgradeScriptProvider(coreSchemaProvider, legacySchemaProvider, upgradeScriptProvider);
            }
        }

        public IScriptProvider PostUpgradeScripts
        {
            get
            {
                var coreSchemaPostProvider = new TransactSqlUpgradeScriptProvider(OctopusUpgradersAssembly, "Octopus.Upgraders.UpgradeScriptsPost");
                return new CompositeUpgradeScriptProvider(
                    coreSchemaPostProvider,
                    new UpgradeScriptProvider(dependencies, "Octopus.Upgraders.UpgradeScriptsPost"));
            }
        }

        public IScriptProvider AlwaysRunPostUpgradeScripts =>
            new TransactSqlUpgradeScriptProvider(OctopusUpgradersAssembly, "Octopus.Upgraders.UpgradeScriptsAlwaysPost");

        public IScriptProvider AlwaysRunPreUpgradeScripts =>
            new TransactSqlUpgradeScriptProvider(OctopusUpgradersAssembly, "Octopus.Upgraders.UpgradeScriptsAlwaysPre");

        /// <summary>
        /// Delegates to the upgrade script provider, so the result is whatever that provider
        /// returns, including null.
        /// </summary>
        public string? GetFastInitScript()
        {
            return upgradeScriptProvider.GetFastInitScript();
        }
    }

    /// <summary>
    /// Represents a <see cref="SqlScript"/> that will be executed as <see cref="DbCommandUpgradeScript"/>.  Required for the legacy native SQLServer driver upgrade.
    /// </summary>
    internal class LegacyDbCommandUpgradeScriptResolver : SqlScript, IDbCommandUpgradeScript
    {
        readonly Type scriptType;
        readonly DatabaseUpgradeScriptDependencies dependencies;

        /// <summary>
        /// The script name is the type name plus .cs, so a type named Script0100Example becomes
        /// Script0100Example.cs. Contents are passed as null because the Contents property is
        /// overridden to throw.
        /// </summary>
        public LegacyDbCommandUpgradeScriptResolver(Type scriptType, DatabaseUpgradeScriptDependencies dependencies)
            : base(scriptType.Name + ".cs", null!)
        {
            this.scriptType = scriptType;
            this.dependencies = dependencies;
        }
        
        /// <summary>
        ///     Since this <see cref="SqlScript" /> is being resolved an an execute and not a query,
        ///     we shouldn't need access to the actual SQL content of the script.  To make it explicit
        ///     we throw an exception rather than returning @null.
        /// </summary>
        public sealed override string Contents
        {
            get
            {
                throw new InvalidOperationException("LegacyDbCommandUpgradeScriptResolver scripts provide an Execute(Func<IDbCommand>) method so the Contents property getter should never be called. Otherwise it indicates we are holding something wrong.");
            }
        }

        /// <summary>
        ///     A version of <see cref="Execute" /> that expects an instance of <see cref="Func{IDbCommand}" /> to be
        ///     used by the script to hook it up to an associate transaction etc as DbUp relies on.
        /// </summary>
        public void Execute(Func<System.Data.IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
        {
            // A new container is built on each execution, holding the shared dependencies and the
            // script type registered as IDbCommandUpgradeScript, so the script's constructor
            // arguments are resolved from those dependencies.
            var containerBuilder = new Autofac.ContainerBuilder();
            dependencies.AddToContainer(containerBuilder);
            containerBuilder.RegisterType(scriptType).As<IDbCommandUpgradeScript>();
            containerBuilder.RegisterProvenance(this);

            // Container and scope are disposed when the method returns, so components resolved for
            // the script do not outlive its run.
            using var container = containerBuilder.Build();
            using var scope = container.BeginRootLifetimeScope();

            try
            {
                var script = scope.Resolve<IDbCommandUpgradeScript>();

                script.Execute(commandFactory, log);
            }
            catch (Autofac.Core.DependencyResolutionException e)
            {
                throw new UpgradeScriptResolutionException(scriptType, e);
            }
        }
    }

    public class LegacyUpgradeScriptProvider : IScriptProvider
    {
        private readonly DatabaseUpgradeScriptDependencies dependencies;
        readonly string scriptNamespace;
        readonly Assembly assembly;

        public LegacyUpgradeScriptProvider(Assembly assembly, string scriptNamespace, DatabaseUpgradeScriptDependencies dependencies)
        {
            this.dependencies = dependencies;
            this.scriptNamespace = scriptNamespace;
            this.assembly = assembly;
        }

        /// <summary>
        /// Scans every type in the assembly and keeps concrete subclasses of DbCommandUpgradeScript
        /// whose namespace equals scriptNamespace exactly; types in nested namespaces are not
        /// picked up.
        /// </summary>
        IEnumerable<IDbCommandUpgradeScript> GetDbCommandUpgradeScripts()
        {
            return assembly.GetTypes()
                           .Where(candidateType => IsDotNetDatabaseUpgradeScript(candidateType) && CanBeInstantiated(candidateType) && IsSchemaUpgradeScript(candidateType))
                           .Select(s => new LegacyDbCommandUpgradeScriptResolver(s, dependencies));
        }

        IEnumerable<SqlScript> IScriptProvider.GetScripts(IConnectionManager connectionManager)
        {
            // The sort is case-insensitive and ordinal on the name, which is the type name plus
            // .cs. ToArray materializes the list, so the type scan runs once per call and not on
            // each enumeration.
            return GetDbCommandUpgradeScripts().Cast<SqlScript>().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        bool IsSchemaUpgradeScript(Type candidateType)
        {
            //This checks to see if the script is in the desired namespace we are loooking for upgrade scripts for
            return candidateType.Namespace == scriptNamespace;
        }

        static bool IsDotNetDatabaseUpgradeScript(Type candidateType)
        {
            return typeof(DbCommandUpgradeScript).IsAssignableFrom(candidateType);
        }

        static bool CanBeInstantiated(Type candidateType)
        {
            return candidateType.IsInterface == false && candidateType.IsAbstract == false;
        }
    }
}
