/*
 * Base handler for project template documents kept as exactly one OCL file per template.
 * Subclasses supply two path lookups: one from the git document context for reading and writing,
 * and one from the document's slug for removal, because RemoveOclDocument gets no context. Reads
 * and writes pass text through the injected IOclHandler, and parse errors are rewrapped with the
 * file path.
 */
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model;
using Octopus.Data.Model;
using Octopus.Git.Repositories;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public abstract class ProjectTemplateSingleDocumentOclFileHandler<TDocument, TKey> : IOclFileHandler<TDocument, TKey>
        where TDocument : class, IId<TKey>, IHaveProjectTemplateSlug
    {
        private readonly IOclHandler handler;

        protected abstract OclFileInfo GetOclFileInfo(GitDocumentContext context);

        protected abstract OclFileInfo GetOclFileInfo(ProjectTemplateSlug projectTemplateSlug);

        protected ProjectTemplateSingleDocumentOclFileHandler(IOclHandler handler)
        {
            this.handler = handler;
        }

        public async Task<IEnumerable<TDocument>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef,
            IReadOnlyFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            // Wraps the single document in a one-element collection, so a parse failure throws
            // instead of giving an empty list.
            return [await ReadSingleOclDocument(context, gitRef, fileSystem, cancellationToken)];
        }

        public async Task<TDocument> ReadOclDocument(TKey id, GitDocumentContext context,
            GitRef gitRef,
            IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
        {
            // The id is not used: the context alone chooses the file, so any id returns the same
            // document.
            return await ReadSingleOclDocument(context, gitRef, fileSystem, cancellationToken);
        }

        private async Task<TDocument> ReadSingleOclDocument(GitDocumentContext context, GitRef gitRef,
            IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(context);
            var text = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
            // Only parsing sits in the try block; errors from fetching the text propagate
            // unwrapped.
            try
            {
                return await handler.FromOcl<TDocument>(text, context, gitRef, fileInfo, cancellationToken);
            }
            catch (OclException ex)
            {
                // Rewrapping adds the file path, so the error points at the exact OCL file.
                throw new OclFileException(ex.Message, fileInfo.FullPath, ex);
            }
        }

        public async Task WriteOclDocument(TDocument document, GitDocumentContext context,
            IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var fileInfo = GetOclFileInfo(context);
            var text = await handler.ToOcl(document, context, fileInfo, cancellationToken);
            await fileSystem.WriteFile(fileInfo.FullPath, text, cancellationToken);
        }

        public async Task RemoveOclDocument(TDocument document, IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            // The slug comes from the document itself through IHaveProjectTemplateSlug, which is
            // why TDocument is constrained to that interface.
            var fileInfo = GetOclFileInfo(document.ProjectTemplateSlug);
            await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
        }
    }
}
