using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    /// <summary>
    /// OCL representation of a `Project` is stored as one file; `Runbook` is typically just one part of the file.
    /// When saving a `Runbook`, we need to extract just the runbook portion out, so that subsequent processing like diffing
    /// and formatting doesn't include the rest of the project.
    /// Likewise, when loading runbook you need to merge the saved runbook portion into the rest of the Project file.
    ///
    /// This is predicated on the assumption that the runbook portion is a single block that we can extract
    /// without changing anything else in the project just for that runbook.
    /// </summary>
    public static class RunbookFileSlicer
    {
        private static readonly OclSerializer serializer = new OclSerializer();
        private static readonly string processBlockName = "process";

        public static string ExtractRunbookPortion(string ocl)
        {
            var runbook = GetRunbookPortion(ocl);
            return serializer.Serialize(runbook);
        }

        public static string ReplaceRunbookPortion(string runbookOcl, string existingOcl)
        {
            // Only the process block of the existing file is kept; everything else there is
            // replaced by the new runbook text.
            var document = serializer.Deserialize<OclDocument>(existingOcl);

            var runbook = serializer.Deserialize<OclDocument>(runbookOcl);
            var processBlock = GetProcessBlock(document);
            // The process block goes after the runbook's own entries, so it always ends up at the
            // end of the written file.
            runbook.Add(processBlock);

            return serializer.Serialize(runbook);
        }

        public static string ExtractRunbookProcessPortion(string ocl)
        {
            var document = serializer.Deserialize<OclDocument>(ocl);
            var processBlock = GetProcessBlock(document);

            // When the file has no process block, this yields an empty document rather than
            // failing.
            return serializer.Serialize(new OclDocument(processBlock));
        }

        public static string ReplaceRunbookProcessPortion(string runbookProcessOcl, string existingOcl)
        {
            var document = GetRunbookPortion(existingOcl);

            var runbook = serializer.Deserialize<OclDocument>(runbookProcessOcl);
            // The process text becomes the body of a new unlabelled "process" block.
            var processBlock = new OclBlock(processBlockName, Array.Empty<string>(), runbook);
            document.Add(processBlock);

            return serializer.Serialize(document);
        }

        /// <summary>
        /// Gets just the runbook portion of the project OCL, removing the process bits.
        /// </summary>
        private static OclDocument GetRunbookPortion(string ocl)
        {
            var document = serializer.Deserialize<OclDocument>(ocl);
            var processBlock = GetProcessBlock(document);
            // Removing a freshly created block that was never in the document leaves it unchanged.
            document.Remove(processBlock);
            return document;
        }

        /// <summary>
        /// Gets the project block that relates to process.
        /// If it doesn't exist, creates one
        /// </summary>
        private static OclBlock GetProcessBlock(OclDocument document)
        {
            var processBlocks = document
                .Where(e => e is OclBlock b && b.Name == processBlockName)
                .ToList();

            // Empty or missing process content therefore still yields a block, so writes always
            // produce one.
            if (processBlocks.Count == 0)
                // We don't have a process block, just return an empty one that users can add stuff into
                return new OclBlock(processBlockName);
            if (processBlocks.Count > 1)
                // We don't want users to have multiple process blocks in their file. Limit to a single process block
                throw new OclException($"Multiple {processBlockName} blocks are not supported in a Runbook document");

            return (OclBlock)processBlocks.Single();
        }
    }
}
