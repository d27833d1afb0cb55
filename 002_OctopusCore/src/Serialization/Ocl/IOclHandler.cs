/*
 * Converts any model to OCL text and back. Reading also takes a GitRef, which writing does not;
 * both take the document context and file info.
 */
using Octopus.Core.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl
{
    public interface IOclHandler
    {
        Task<string> ToOcl<T>(T model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken);
        Task<T> FromOcl<T>(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken);
    }
}
