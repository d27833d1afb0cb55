using Newtonsoft.Json;

namespace Octopus.Core.Model.Attachments;

public class AttachmentReference
{
    /// <summary>
    /// The key is omitted from serialized JSON while it holds its default value of null.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Key { get; set; }
}
