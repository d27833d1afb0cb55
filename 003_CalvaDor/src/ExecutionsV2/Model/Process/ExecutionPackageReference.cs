using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.ExecutionsV2.Model.Process
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionPackageReference(
        bool isPrimaryPackage,
        string name,
        string packageId,
        string? acquisitionLocation,
        string? stepPackageInputsReferenceId,
        FeedIdOrName feedIdOrName
    )
    {
        public bool IsPrimaryPackage { get; private set; } = isPrimaryPackage;
        public string PackageId { get; private set; } = packageId;
        /// <summary>
        /// Null is allowed, and the constructor applies no default value when it is missing.
        /// </summary>
        public string? AcquisitionLocation { get; private set; } = acquisitionLocation;
        public string Name { get; private set; } = name;

        /// <summary>
        /// The key corresponding to value in StepPackageInputs.
        /// To deserialize the value associated with this key, call StepPackageInputs.GetSerializedInput(key).
        /// Null if this package reference does not represent a step package.
        /// </summary>
        public string? StepPackageInputsReferenceId { get; private set; } = stepPackageInputsReferenceId;

        /// <summary>
        /// Records the feed that the package is acquired from, given either by its id or by its
        /// name.
        /// </summary>
        public FeedIdOrName FeedIdOrName { get; private set; } = feedIdOrName;
    }
}
