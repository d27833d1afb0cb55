/*
 * Runs every registered database-initialization hook in two passes. Every Execute is awaited in
 * turn first, and only then does each hook's PostExecute run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Extensions.Infrastructure;

namespace Octopus.Core.Initialization.BuiltIn;

public class ConfigurationInitializer : IInitializeRelationalStore
{
    readonly IEnumerable<IExecuteWhenDatabaseInitializes> initializers;

    public ConfigurationInitializer(IEnumerable<IExecuteWhenDatabaseInitializes> initializers)
    {
        this.initializers = initializers;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // Execute calls are awaited one at a time, so a hook never overlaps the next.
        foreach (var initializer in initializers)
        {
            await initializer.Execute(cancellationToken);
        }

        // If any Execute throws, the method leaves before any PostExecute runs.
        foreach (var initializer in initializers)
        {
            initializer.PostExecute();
        }
    }
}
