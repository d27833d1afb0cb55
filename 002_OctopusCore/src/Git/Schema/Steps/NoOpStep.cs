/*
 * Migration step that does nothing for its file. Execute completes at once without touching the
 * context.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Octopus.Core.Git.Schema.Steps;

public abstract class NoOpStep : IMigrationStep
{
    protected NoOpStep(string fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }
    
    public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
