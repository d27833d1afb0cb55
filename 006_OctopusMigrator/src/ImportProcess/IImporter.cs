/*
 * Importer contract: the handled type, filtering, source keys and import. The contravariant
 * generic form also computes destination keys inside a relational transaction.
 */
using System;
using Nevermore;

namespace Octopus.Migrator.ImportProcess
{
    public interface IImporter
    {
        Type Type { get; }
        bool Filter(ImportedDocument source, ImportContext context);
        KeyAndOwner GetKeyForSource(ImportedDocument importedDocument, ImportContext context);
        void Import(ImportedDocument document, ImportContext context);
    }

    public interface IImporter<in T> : IImporter
    {
        string GetKeyForDestination(IRelationalTransaction transaction, T destinationDocument);
    }
}
