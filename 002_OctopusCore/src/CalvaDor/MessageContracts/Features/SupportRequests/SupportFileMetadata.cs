using Newtonsoft.Json.Linq;

namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// What is known of an uploaded support file, kept as JSON text: its blob id, original file name,
/// size in bytes, content type and upload time. The upload returns it and a support request sends it back.
/// </summary>
public class SupportFileMetadata
{
    public string? JsonContent { get; set; }

    /// <summary>
    /// Reads the upload's description (the blob id under Value, the file name under Filename, the
    /// size under Length) and keeps it under the names a support request reads: BlobId,
    /// OriginalFileName and FileSize; ContentType and Timestamp keep their names.
    /// </summary>
    public static SupportFileMetadata Parse(string json)
    {
        var upload = JObject.Parse(json);
        var metadata = new JObject
        {
            ["BlobId"] = upload["Value"]?.ToString(),
            ["OriginalFileName"] = upload["Filename"]?.ToString(),
            ["FileSize"] = upload["Length"]?.ToString(),
            ["ContentType"] = upload["ContentType"]?.ToString(),
            ["Timestamp"] = upload["Timestamp"]
        };
        return new SupportFileMetadata { JsonContent = metadata.ToString(Newtonsoft.Json.Formatting.None) };
    }
}
