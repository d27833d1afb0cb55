/*
 * Supplies embedded .sql resources from one assembly and namespace to DbUp, renamed to drop the
 * namespace prefix and sorted by name without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DbUp.Engine;
using DbUp.Engine.Transactions;
using DbUp.ScriptProviders;

namespace Octopus.Core.Initialization
{
    public class TransactSqlUpgradeScriptProvider : IScriptProvider
    {
        /// <summary>
        /// For a resource named Some.Namespace.Script0001Init.sql, the match is
        /// .Script0001Init.sql, and Substring(1) drops the dot to leave Script0001Init.sql.
        /// </summary>
        static readonly Regex stripSqlNamespace = new(@"\.(Script\d{4}.+\.sql)$", RegexOptions.Compiled | RegexOptions.Singleline);

        readonly EmbeddedScriptProvider embeddedScriptProvider;

        public TransactSqlUpgradeScriptProvider(Assembly assembly, string scriptNamespace)
        {
            embeddedScriptProvider = new EmbeddedScriptProvider(assembly, resourceName => ScriptFilter(resourceName, scriptNamespace));
        }

        static bool ScriptFilter(string resourceName, string scriptNamespace)
        {
            return resourceName.StartsWith(scriptNamespace + ".Script") && resourceName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase);
        }

        IEnumerable<SqlScript> GetTransactSqlUpgradeScripts()
        {
            // Each resource name that passes the filter must also match the regex, with four
            // digits after Script; otherwise Single throws. The connection manager argument is
            // passed as null here.
            return embeddedScriptProvider.GetScripts(null!).Select(s => new SqlScript(stripSqlNamespace.Match(s.Name).Captures.Single().Value.Substring(1), s.Contents, s.SqlScriptOptions));
        }

        IEnumerable<SqlScript> IScriptProvider.GetScripts(IConnectionManager connectionManager)
        {
            return GetTransactSqlUpgradeScripts().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
