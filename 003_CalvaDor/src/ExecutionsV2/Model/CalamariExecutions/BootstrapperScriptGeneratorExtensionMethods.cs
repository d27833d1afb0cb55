/*
 * Merges the precheck scripts of all bootstrapper script generators into one ScriptCollection,
 * walking the generators in enumeration order and adding each key/value pair through
 * ScriptCollection.Add.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

public static class BootstrapperScriptGeneratorExtensionMethods
{
    public static ScriptCollection GetPreCheckScripts(this IEnumerable<IBootstrapperScriptGenerator> bootstrapperScriptGenerators)
    {
        var scriptCollection = new ScriptCollection();
        foreach (var bootstrapperScriptGenerator in bootstrapperScriptGenerators)
        {
            var prechecks = bootstrapperScriptGenerator.ForPrechecks();

            // A null result from ForPrechecks means the generator contributes nothing; skipping it
            // avoids enumerating null.
            if (prechecks is null)
                continue;

            foreach (var kvp in prechecks)
            {
                scriptCollection.Add(kvp.Key, kvp.Value);
            }
        }

        return scriptCollection;
    }
}
