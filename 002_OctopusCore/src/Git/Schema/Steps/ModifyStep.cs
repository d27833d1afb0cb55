/*
 * Performs a read-modify-write on one OCL file in the migration's virtual file system. Execute
 * reads the text of FileName, deserializes it with the context's OCL serializer and passes it to
 * the subclass's overload. It then serializes whatever document that overload returns and writes
 * it back to the same file. Subclasses therefore only transform the document and never touch file
 * access.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using System;
using Octopus.Data.Model;
using System.Threading.Tasks;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Core.Git.Transactions;

namespace Octopus.Core.Git.Schema.Steps;

public abstract class ModifyStep<TDocument, TKey> : IModifyStep where TDocument : class, IDocument<TKey>, IHaveProject
{
    protected ModifyStep(string fileName)
    {
        // The check runs at construction, so a step for a type that cannot be version controlled
        // fails as soon as it is created, before it touches any file.
        if (typeof(TDocument).CanBeVersionControlled())
            FileName = fileName;
        else
            throw new InvalidOperationException($"Tried to migrate {typeof(TDocument).Name}. Unable to migrate entities that are not version controlled.");
    }

    public string FileName { get; }

    private async Task<OclDocument> LoadDocument(MigrationContext context, CancellationToken cancellationToken)
    {
        var documentText = await context.FileSystemOperation.GetFileText(FileName, cancellationToken);
        var document = context.OclSerializer.Deserialize<OclDocument>(documentText);
        return document;
    }

    /// <summary>
    /// The returned document is the one written back, so an override may return either the same
    /// instance or a new one.
    /// </summary>
    protected abstract Task<OclDocument> Execute(MigrationContext context, OclDocument document, CancellationToken cancellationToken);
    
    public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        var document = await LoadDocument(context, cancellationToken);
        
        var modifiedDocument = await Execute(context, document, cancellationToken);

        await WriteDocument(context, modifiedDocument, cancellationToken);
    }

    private async Task WriteDocument(MigrationContext context, OclDocument oclDocument, CancellationToken cancellationToken)
    {
        var contents = context.OclSerializer.Serialize(oclDocument);
        await context.FileSystemOperation.WriteFile(FileName, contents, cancellationToken);
    }
}
