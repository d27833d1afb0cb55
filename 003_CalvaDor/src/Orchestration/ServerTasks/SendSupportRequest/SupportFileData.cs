namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    /// <summary>
    /// Represents a support file with its blob reference and metadata.
    /// </summary>
    internal class SupportFileData
    {
        /// <summary>
        /// Id is the blob ID of the uploaded content; an empty Id is rejected when the metadata is
        /// parsed.
        /// </summary>
        public string Id { get; set; } = "";

        public required string Name { get; set; } = "";

        public required SupportFileProperties Properties { get; set; }
    }

    /// <summary>
    /// Properties of a support file including filename and content type.
    /// </summary>
    internal class SupportFileProperties
    {
        public required string OriginalFileName { get; set; } = "";

        /// <summary>
        /// The size is stored as a string, and nothing in the upload path reads it.
        /// </summary>
        public required string FileSize { get; set; } = "";

        public string? ContentType { get; set; }
    }
}
