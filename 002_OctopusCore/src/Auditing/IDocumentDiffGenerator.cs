using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Events;

namespace Octopus.Core.Auditing;

/// <summary>
/// Every serialized document used in a diff should share the same salt so that redacted values
/// compare consistently.
/// </summary>
public interface IDocumentDiffGenerator
{
    /// <summary>
    /// Serializes an object into a <see cref="JObject"/>, seeping any fields which should be redacted.
    /// </summary>
    JObject SerializeDocument(object document);

    /// <summary>
    /// Generates a detailed diff between two JObjects. It is recommended that the objects being compared have been serialized and redacted at the same time using <see cref="IDocumentDiffGenerator.SerializeDocument"/>.
    /// </summary>
    ChangeDetails GenerateDiff(JObject before, JObject after);

    /// <summary>
    /// Changes the salt which is used when redacting fields in the diff. It is preferred to a set a known salt
    /// so the same original value will always be replaced the same way. However, in some cases (eg. PTR), this
    /// may be a security risk.
    /// </summary>
    void SetSalt(byte[] newSalt);
}
