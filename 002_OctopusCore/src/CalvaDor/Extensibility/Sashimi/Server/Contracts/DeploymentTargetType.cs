/*
 * Known target kinds are static instances and others can be made with the public constructor;
 * identity is the id alone, compared ordinally and case-sensitively, and ToString returns that id
 * rather than the display name.
 */
namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// The kind of a deployment target: an id that is stored with each endpoint and a name to show.
/// Two target types are the same when their ids are.
/// </summary>
public class DeploymentTargetType : IEquatable<DeploymentTargetType>
{
    public static readonly DeploymentTargetType None = new("None", "None");
    public static readonly DeploymentTargetType Ssh = new("Ssh", "SSH");
    public static readonly DeploymentTargetType Kubernetes = new("Kubernetes", "Kubernetes");
    public static readonly DeploymentTargetType CloudRegion = new("CloudRegion", "Cloud Region");
    public static readonly DeploymentTargetType AzureWebApp = new("AzureWebApp", "Azure Web App");
    public static readonly DeploymentTargetType AzureCloudService = new("AzureCloudService", "Azure Cloud Service");
    public static readonly DeploymentTargetType AzureServiceFabricCluster = new("AzureServiceFabricCluster", "Azure Service Fabric Cluster");

    public DeploymentTargetType(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>
    /// The clone equals the original under ==, Equals and hashing but is a separate reference.
    /// </summary>
    public DeploymentTargetType DeepClone() => new(Id, DisplayName);

    public bool Equals(DeploymentTargetType? other) => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    /// <summary>
    /// A null or an object of another type gives false.
    /// </summary>
    public override bool Equals(object? obj) => obj is DeploymentTargetType other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    /// <summary>
    /// Handles null on either side without calling a member on null: two nulls are equal, one null
    /// is not.
    /// </summary>
    public static bool operator ==(DeploymentTargetType? left, DeploymentTargetType? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(DeploymentTargetType? left, DeploymentTargetType? right) => !(left == right);

    public override string ToString() => Id;
}
