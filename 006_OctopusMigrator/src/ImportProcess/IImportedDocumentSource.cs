/*
 * Contracts for reading an import source: documents, attachments, script files and their text, raw
 * task-log lines, and context-specific splitter and converter objects for those lines. The
 * metadata interface describes a document by name, type and source id.
 */
using System;
using System.Collections.Generic;
using Octopus.Migrator.ImportProcess.TaskLogs;

namespace Octopus.Migrator.ImportProcess
{
    public interface IImportedDocumentMetadata
    {
        string Name { get; }
        Type DocumentType { get;  }
        string SourceId { get; }
    }

    public interface IImportedDocumentSource
    {
        IEnumerable<ImportedDocument> ReadDocuments();
        IEnumerable<ImportedAttachment> ReadAttachments();
        IEnumerable<string> GetScriptFiles();
        string ReadAllText(string scriptFile);
        IEnumerable<string> GetTaskLogLines();
        ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context);
        ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context);
    }
}
