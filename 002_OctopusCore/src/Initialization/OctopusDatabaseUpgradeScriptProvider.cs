/*
 * Gives DbUp one ordered list of upgrade scripts. It joins embedded SQL scripts, chosen by a name
 * filter, with code scripts found by scanning the assembly. Code scripts must be concrete types
 * assignable to DbCommandUpgradeScript that pass a type filter, and each one is wrapped in a
 * resolver that carries the shared dependencies. The combined list is sorted by name, so both
 * kinds run in one name order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using DbUp.Engine;
using DbUp.Engine.Transactions;
using DbUp.ScriptProviders;

namespace Octopus.Core.Initialization
{
    public class OctopusDatabaseUpgradeScriptProvider : IScriptProvider
    {
        readonly EmbeddedScriptProvider embeddedScriptProvider;
        readonly Assembly assembly;
        readonly Func<Type, bool> dbCommandUpgradeScriptFilter;
        readonly DatabaseUpgradeScriptDependencies dependencies;

        public OctopusDatabaseUpgradeScriptProvider(Assembly assembly, Func<string, bool> transactSqlUpgradeScriptFilter, Func<Type, bool> dbCommandUpgradeScriptFilter, DatabaseUpgradeScriptDependencies dependencies)
        {
            this.assembly = assembly;
            this.dbCommandUpgradeScriptFilter = dbCommandUpgradeScriptFilter;
            this.dependencies = dependencies;
            embeddedScriptProvider = new EmbeddedScriptProvider(assembly, transactSqlUpgradeScriptFilter);
        }

        IEnumerable<SqlScript> GetTransactSqlUpgradeScripts() =>  embeddedScriptProvider.GetScripts(null);

        /// <summary>
        /// The assembly is reflected again on every call, because nothing here is cached.
        /// </summary>
        IEnumerable<IDbCommandUpgradeScript> GetDbCommandUpgradeScripts() =>
            assembly.GetTypes()
                .Where(candidateType => IsDotNetDatabaseUpgradeScript(candidateType)
                                        && CanBeInstantiated(candidateType)
                                        && dbCommandUpgradeScriptFilter(candidateType))
                .Select(s => new DbCommandUpgradeScriptResolver(s, dependencies));

        /// <summary>
        /// Ignores the connection manager. Cast works because each resolver derives from SqlScript.
        /// ToArray fixes the order once, using the default current-culture string comparison.
        /// </summary>
        IEnumerable<SqlScript> IScriptProvider.GetScripts(IConnectionManager a)
            => GetTransactSqlUpgradeScripts()
                .Concat(GetDbCommandUpgradeScripts().Cast<SqlScript>())
                .OrderBy(x => x.Name)
                .ToArray();

        static bool IsDotNetDatabaseUpgradeScript(Type candidateType) => typeof(DbCommandUpgradeScript).IsAssignableFrom(candidateType);
        /// <summary>
        /// Drops interfaces and abstract types, which could not be resolved.
        /// </summary>
        static bool CanBeInstantiated(Type candidateType) => !candidateType.IsInterface && !candidateType.IsAbstract;
    }
}
