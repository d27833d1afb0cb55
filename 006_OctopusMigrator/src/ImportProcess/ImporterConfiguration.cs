/*
 * Holds the settings for one import run and builds the map from document type to importer. Each
 * importer is registered under its own Type and under every subclass of that type found in the
 * same assembly. A subclass is not registered this way when another importer claims it explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Migrator.DocumentImporters;

namespace Octopus.Migrator.ImportProcess
{
    public class ImporterConfiguration
    {
        public readonly bool IncludeTaskLogs;

        public ImporterConfiguration(IEnumerable<IImporter> importers, ImportOrder importOrder,
            ImportCommitBehavior importCommitBehavior, ExistingDocumentAction existingDocumentAction,
            DateTimeOffset? oldest = null, RawLogImportBehaviour rawLogImportBehaviour = RawLogImportBehaviour.Default, bool importTaskLogs = false)
        {
            Importers = CreateImporterDictionary(importers);
            ImportOrder = importOrder;
            CommitBehavior = importCommitBehavior;
            ExistingDocumentAction = existingDocumentAction;
            // With no date given, MinValue is used, which sets no lower limit.
            Oldest = oldest ?? DateTimeOffset.MinValue;
            RawLogImportBehaviour = rawLogImportBehaviour;
            IncludeTaskLogs = importTaskLogs;
        }

        public IDictionary<Type, IImporter> Importers { get; }
        public ImportOrder ImportOrder { get; private set; }
        public ImportCommitBehavior CommitBehavior { get; private set; }

        public ExistingDocumentAction ExistingDocumentAction { get; private set; }
        public DateTimeOffset Oldest { get; private set; }
        public RawLogImportBehaviour RawLogImportBehaviour { get; private set; }

        private static IDictionary<Type, IImporter> CreateImporterDictionary(IEnumerable<IImporter> importers)
        {
            // Throws if two importers report the same Type.
            var explicitImporters = importers.ToDictionary(importer => importer.Type, importer => importer);

            var subclassImporters = importers.SelectMany(importer => GetSubclasses(importer.Type)
                .Where(subclass => !explicitImporters.ContainsKey(subclass))
                .Select(subclass => new KeyValuePair<Type, IImporter>(subclass, importer)));

            // Throws on a duplicate key if two importers' types share a subclass that no importer
            // claims explicitly.
            return explicitImporters.Concat(subclassImporters).ToDictionary(i => i.Key, i => i.Value);
        }

        private static IEnumerable<Type> GetSubclasses(Type t)
        {
            // Scans only the assembly that declares t. IsSubclassOf also matches indirect
            // subclasses.
            return t.Assembly.GetTypes().Where(type => type.IsSubclassOf(t));
        }
    }
}
