using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// How the server reaches a deployment target or worker. Each kind of target has its own endpoint
/// class; the stored JSON names the kind by its target type id.
/// </summary>
public abstract class Endpoint : IDeepCloneable<Endpoint>
{
    protected Endpoint()
    {
    }

    /// <summary>
    /// The copy constructor that each endpoint's clone starts from; the base holds no state of its own.
    /// </summary>
    protected Endpoint(Endpoint source)
    {
    }

    /// <summary>
    /// Not serialised with the endpoint's own properties, so the discriminator that the converter
    /// writes first is the one that is stored.
    /// </summary>
    [JsonIgnore]
    public abstract DeploymentTargetType DeploymentTargetType { get; }

    /// <summary>
    /// A short text that tells a person where the target is.
    /// </summary>
    [JsonIgnore]
    public abstract string Description { get; }

    /// <summary>
    /// Whether scripts can be run on the target from the script console.
    /// </summary>
    [JsonIgnore]
    public virtual bool ScriptConsoleSupported => false;

    /// <summary>
    /// The documents (accounts, certificates, proxies, worker pools) that the endpoint refers to.
    /// </summary>
    public virtual IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
    {
        yield break;
    }

    /// <summary>
    /// The variables the endpoint adds to a deployment on its target.
    /// </summary>
    public virtual IEnumerable<Variable> ContributeVariables()
    {
        yield break;
    }

    public abstract Endpoint DeepClone();
}
