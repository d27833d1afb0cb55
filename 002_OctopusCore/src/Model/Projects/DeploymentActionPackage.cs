using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A package of a deployment action: the action, and the package reference within it, each by id
    /// or by name. A null package reference means the action's primary package. Two are equal when
    /// both references are equal (ignoring case), so they serve as keys and set members.
    /// </summary>
    public class DeploymentActionPackage : IDeepCloneable<DeploymentActionPackage>, IEquatable<DeploymentActionPackage>
    {
        public DeploymentActionPackage(DeploymentActionIdOrName deploymentActionId, PackageReferenceIdOrName? packageReferenceId)
        {
            DeploymentActionId = deploymentActionId ?? throw new ArgumentNullException(nameof(deploymentActionId));
            PackageReferenceId = packageReferenceId;
        }

        [JsonConstructor]
        public DeploymentActionPackage(string deploymentActionId, string? packageReferenceId)
            : this(new DeploymentActionIdOrName(deploymentActionId), packageReferenceId.ToPackageReferenceIdOrName())
        {
        }

        [OclName("deployment_action")]
        public DeploymentActionIdOrName DeploymentActionId { get; }

        [OclName("package_reference")]
        public PackageReferenceIdOrName? PackageReferenceId { get; }

        /// <summary>
        /// Both references are immutable, so the copy shares them.
        /// </summary>
        public DeploymentActionPackage DeepClone() => new(DeploymentActionId, PackageReferenceId);

        /// <summary>
        /// The same package of the given action referenced the other way: by names when this
        /// reference names the action by its id, by ids otherwise. A primary package stays null.
        /// </summary>
        public DeploymentActionPackage ConvertToAlternatePackageReference(DeploymentAction action)
        {
            var package = PackageReferenceId is null ? null : action.Packages.FirstOrDefault(p => p.IsMatch(PackageReferenceId));
            return DeploymentActionId.Value.Equals(action.Id, StringComparison.OrdinalIgnoreCase)
                ? new DeploymentActionPackage(action.Name, package?.Name ?? PackageReferenceId?.Value)
                : new DeploymentActionPackage(action.Id, package?.Id ?? PackageReferenceId?.Value);
        }

        public bool Equals(DeploymentActionPackage? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(DeploymentActionId, other.DeploymentActionId) && Equals(PackageReferenceId, other.PackageReferenceId);
        }

        public override bool Equals(object? obj) => Equals(obj as DeploymentActionPackage);

        public override int GetHashCode() => HashCode.Combine(DeploymentActionId, PackageReferenceId);
    }
}
