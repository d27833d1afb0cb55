/*
 * Merges the scripts of every wrapped DbUp script provider into one sequence sorted by script
 * name, so scripts from different providers interleave by name rather than running provider by
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine;
using DbUp.Engine.Transactions;
using JetBrains.Annotations;

namespace Octopus.Core.Initialization
{
    [UsedImplicitly]
    public class CompositeUpgradeScriptProvider : IScriptProvider
    {
        readonly IEnumerable<IScriptProvider> scriptProviders;

        public CompositeUpgradeScriptProvider(params IScriptProvider[] scriptProviders)
        {
            this.scriptProviders = scriptProviders;
        }

        IEnumerable<SqlScript> IScriptProvider.GetScripts(IConnectionManager connectionManager)
        {
            // The ordinal, case-insensitive sort puts "001_b" before "002_A" whichever provider
            // supplied them, and because OrderBy is stable, equal names keep provider order.
            return scriptProviders.SelectMany(s => s.GetScripts(connectionManager)).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase);
        }
    }
}
