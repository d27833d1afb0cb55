/*
 * Writes task log lines into files under an output directory, keeping one file open at a time and
 * switching whenever a line names a different file. Every line and file outcome is counted in the
 * shared ImportResult. A path that leaves the directory counts as an error, a file already on disk
 * is skipped, and the lines of such files are counted as skipped rather than written. Dispose
 * flushes whichever file is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public class TaskLogFileWriter : IDisposable
    {
        readonly string outputDirectory;
        readonly IOctopusFileSystem fileSystem;
        readonly ImportResult result;
        string currentFileName;
        StreamWriter currentStreamWriter;
        readonly HashSet<string> filesWritten = new HashSet<string>();

        public TaskLogFileWriter(string outputDirectory, IOctopusFileSystem fileSystem, ImportResult result)
        {
            this.outputDirectory = outputDirectory;
            this.fileSystem = fileSystem;
            this.result = result;

            fileSystem.EnsureDirectoryExists(outputDirectory);
        }

        public void Write(TaskLogLine input)
        {
            // Optimise for the case that log lines are read in order
            if (input.FileName != currentFileName)
            {
                // If lines for a file come back after another file, that file is found on disk and
                // its later lines are counted as skipped.
                Flush();
                OpenNew(input.FileName);
            }

            // The writer is null when OpenNew rejected the file or found it already present, so
            // each of its lines is counted as skipped.
            if (currentStreamWriter == null)
            {
                result.Increment(ReplaceStatus.SkippedNoOverwrite, "TaskLog line");
                return;
            }

            result.Increment(ReplaceStatus.Created, "TaskLog line");
            currentStreamWriter.WriteLine(input.Entry);
        }

        void OpenNew(string fileName)
        {
            // The name is stored before the checks, so later lines for a rejected file do not
            // retry opening it.
            currentFileName = fileName;
            // GetFullPath resolves relative parts, so a name like ../x.log ends up outside the
            // directory and is caught below.
            var fullFileName = Path.GetFullPath(Path.Combine(outputDirectory, fileName));

            if (!IsInsideOutputDirectory(fullFileName))
            {
                result.Increment(ReplaceStatus.Error, "TaskLog file");
                return;
            }

            if (File.Exists(fullFileName))
            {
                result.Increment(ReplaceStatus.SkippedNoOverwrite, "TaskLog file");
                return;
            }

            var stream = fileSystem.OpenFile(fullFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            currentStreamWriter = new StreamWriter(stream);
        }

        bool IsInsideOutputDirectory(string fullFileName)
        {
            // An empty output directory means the current one, and the trailing separator stops
            // C:\logs from matching C:\logs2\a.txt.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(outputDirectory) ? "." : outputDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return fullFileName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        void Flush()
        {
            if (currentStreamWriter == null)
                return;

            currentStreamWriter.Flush();
            currentStreamWriter.Dispose();
            currentStreamWriter = null;

            // Each file name is counted as created at most once.
            if (filesWritten.Contains(currentFileName))
                return;

            filesWritten.Add(currentFileName);
            result.Increment(ReplaceStatus.Created, "TaskLog file");
        }

        public void Dispose()
        {
            Flush();
        }
    }
}
