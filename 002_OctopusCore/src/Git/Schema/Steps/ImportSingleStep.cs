/*
 * Base for import steps that take exactly one per-project document out of the database. It reads
 * every document for the project from the "Database"-keyed store and returns the first one that is
 * not a frozen snapshot. It throws EntityNotFoundException when no such document exists. Removal
 * goes through the same store.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;
using Autofac.Features.Indexed;
using Octopus.Core.Extensions;

namespace Octopus.Core.Git.Schema.Steps;

public abstract class ImportSingleStep<TDocument, TKey> : ImportStep<TDocument, TKey>
    where TDocument : class, IDocument<TKey>, IHaveProject
{
    private readonly IDocumentStore<TDocument, TKey> documentStore;

    protected ImportSingleStep(
        IIndex<string, IDocumentStore<TDocument, TKey>> documentStore,
        IGitOclDocumentService gitOclDocumentService,
        ILogger logger
    ) : base(gitOclDocumentService, logger)
    {
        this.documentStore = documentStore["Database"].AsSystemRunner();
    }
    
    protected override async Task<TDocument> LoadFromDatabase(ProjectId projectId, CancellationToken cancellationToken)
    {
        var documents = await documentStore.Query().Where(d => d.ProjectId == projectId).ToListAsync(cancellationToken);
        // Documents that cannot have snapshots always qualify. Those that can qualify only when
        // IsFrozen is false.
        var document = documents.FirstOrDefault(d => d is not IHaveSnapshots<TKey> { IsFrozen: true });
        if (document == null)
        {
            throw new EntityNotFoundException($"Could not find {typeof(TDocument)} for {projectId}");
        }

        return document;
    }
    
    protected override async Task RemoveFromDatabase(TDocument document, CancellationToken cancellationToken)
    {
        await documentStore.Remove(document, cancellationToken);
    }
}
