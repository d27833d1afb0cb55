/*
 * Maps compliance policies to OCL files in a "policies" folder of a Git file system, one file per
 * policy named by its slug. Reads parse text through the injected IOclHandler, writes serialize
 * through it before writing the file, and removal deletes the file. Bulk reads keep going past bad
 * files and report every failure together at the end.
 */
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class CompliancePolicyOclFileHandler(
    IOclHandler handler
) : IOclFileHandler<CompliancePolicy, CompliancePolicyIdentifier>
{
    /// <summary>
    /// Every policy file lives in this directory; both FileInfo overloads use it, so reads, writes
    /// and deletes all target the same folder.
    /// </summary>
    const string FolderName = "policies";

    public async Task<IEnumerable<CompliancePolicy>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var files = await fileSystem.GetFilesTextForPath(FolderName, cancellationToken);

        var policies = new List<CompliancePolicy>();
        var errors = new List<CompliancePolicyExceptionWithFileInfo>();

        foreach (var (path, text) in files)
        {
            // Other files in the folder are skipped; if none end in ".ocl", the result is an empty
            // list.
            if (path.EndsWith(".ocl"))
            {
                var fileInfo = FileInfo(path);
                try
                {
                    policies.Add(await handler.FromOcl<CompliancePolicy>(text, context, gitRef, fileInfo, cancellationToken));
                }
                catch (Exception ex)
                {
                    errors.Add(new CompliancePolicyExceptionWithFileInfo(ex, fileInfo));
                }
            }
        }

        if (errors.Count > 0)
        {
            // The exception carries each failure with its file info, plus the policies that did
            // parse, so callers can still use the good ones.
            throw new CompliancePolicyOclFileException(errors, policies);
        }

        return policies;
    }

    public async Task<CompliancePolicy> ReadOclDocument(CompliancePolicyIdentifier id, GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
    {
        // The location is built from the identifier's slug, the same way WriteOclDocument and
        // RemoveOclDocument build it from document.Id.
        var fileInfo = FileInfo(id);
        var policyOcl = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
        return await handler.FromOcl<CompliancePolicy>(policyOcl, context, gitRef, fileInfo, cancellationToken);
    }

    public async Task WriteOclDocument(CompliancePolicy document, GitDocumentContext context, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = FileInfo(document.Id);
        var ocl = await handler.ToOcl(document, context, fileInfo, cancellationToken);
        await fileSystem.WriteFile(fileInfo.FullPath, ocl, cancellationToken);
    }

    public async Task RemoveOclDocument(CompliancePolicy document, IReadWriteVirtualFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var fileInfo = FileInfo(document.Id);
        await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
    }
    
    /// <summary>
    /// Used by the bulk read, which passes the path exactly as the file system returned it.
    /// </summary>
    static OclFileInfo FileInfo(string fileName) => new(fileName, directoryName: FolderName);

    static OclFileInfo FileInfo(CompliancePolicyIdentifier id) => new(id.Slug, FolderName);
}
