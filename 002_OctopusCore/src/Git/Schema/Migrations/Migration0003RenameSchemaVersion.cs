/*
 * Renames the schema version file from its hyphenated name to its underscored name by copying its
 * text to the new file and then deleting the old one.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0003RenameSchemaVersion : IMigrationStep
{
    public string FileName => "schema-version.ocl";
    public string NewFileName => "schema_version.ocl";
    
    public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        // When the old file is absent there is nothing to rename, so the step ends without
        // touching the new name.
        if (!await context.FileSystemOperation.FileExists(FileName, cancellationToken))
            return;

        var text = await context.FileSystemOperation.GetFileText(FileName, cancellationToken);
        
        // The copy is written before the delete, so if the write throws, the delete is never
        // reached and the original file is still there.
        await context.FileSystemOperation.WriteFile(NewFileName, text, cancellationToken);
        await context.FileSystemOperation.DeleteFile(FileName, cancellationToken);
    }
}
