/*
 * Re-indents heredoc openers in the process, settings and variables OCL files by one indentation
 * unit, keeping each line's existing leading whitespace.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Git.Transactions;
using Octopus.Ocl;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0006OclHeredocIndentationFix : OclSerializerMigrationStep
{
    public override async Task Execute(IVirtualFileSystemOperation fileSystemOperation, CancellationToken cancellationToken)
    {
        string[] filesToModify =
        [
            "deployment_process.ocl",
            "deployment_settings.ocl",
            "variables.ocl"
        ];

        var options = new OclSerializerOptions();
        // The tag comes from the default serializer options, the same options that give the
        // indentation settings.
        var heredocTag = new OclSerializerOptions().DefaultHeredocTag;
        // Multiline makes ^ match at each line start; group 1 captures the whitespace before the
        // tag.
        var replacementRule = new Regex("^(\\s*)" + heredocTag, RegexOptions.Multiline);
        var indentationBlock = new string(options.IndentChar, options.IndentDepth);

        foreach (var fileName in filesToModify)
        {
            // When a file is missing, it is skipped and any later files in the list are still processed.
            if (!await fileSystemOperation.FileExists(fileName, cancellationToken))
                continue;

            var fileText = await fileSystemOperation.GetFileText(fileName, cancellationToken);
            // For a line of leading whitespace W followed by the tag, the result is W, then one
            // indent unit, then the tag.
            fileText = replacementRule.Replace(fileText, "$1" + indentationBlock + heredocTag);

            await fileSystemOperation.WriteFile(fileName, fileText, cancellationToken);
        }
    }
}
