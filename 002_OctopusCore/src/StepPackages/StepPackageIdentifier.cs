/*
 * Identifies a step package by an id and a semantic version. TryCreate collects every validation
 * error into a failed result. Create wraps it and throws a DomainException on failure, so the
 * constructor is reached only with valid values. Two identifiers are equal when their ids match
 * exactly and their versions are equal as StrictSemanticVersion. The hash code uses the same two
 * parts, so identifiers work as dictionary and set keys. ToString gives "id version", for example
 * "my-step 1.2.0", which is used in log and error messages.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Exceptions;
using Octopus.Data;
using Octopus.Versioning.Semver;

namespace Octopus.Core.StepPackages
{
    public class StepPackageIdentifier : IEquatable<StepPackageIdentifier>
    {
        /// <summary>
        /// The same limit applies to the id and the version string.
        /// </summary>
        private const int idMaxLength = 224;

        StepPackageIdentifier(string id, SemanticVersion version)
        {
            this.Id = id;
            this.Version = version;
        }

        public string Id { get; }
        public SemanticVersion Version { get; }

        /// <summary>
        /// A null version reaches the string overload as null, which reports it as invalid.
        /// </summary>
        public static IResult<StepPackageIdentifier> TryCreate(string id, SemanticVersion? version) => TryCreate(id, version?.ToString());

        public static IResult<StepPackageIdentifier> TryCreate(string id, string? version)
        {
            var errorList = new List<string>();
            // An empty, whitespace or null id fails, as does one of 225 or more characters. The
            // version is still checked afterwards, so both errors can be reported together.
            if (string.IsNullOrWhiteSpace(id) || id.Length > idMaxLength)
            {
                errorList.Add($"ID must be between 1 and {idMaxLength} characters, but is {(id == null ? "null." : $"{id.Length} characters: \"{id}\".")}");
            }

            // getNormalized is false, so the version string is parsed as given.
            var semVersion = SemVerFactory.TryCreateVersion(version, getNormalized: false);
            if (semVersion == null)
            {
                errorList.Add("Version is not a valid semantic version: " + (version != null ? $"\"{version}\"" : "null"));
            }
            else if (version != null && version.Length > idMaxLength)
            {
                errorList.Add($"Version must not be more than {idMaxLength} characters, but is {version.Length} characters: \"{version}\".");
            }

            return errorList.Any()
                ? Result<StepPackageIdentifier>.Failed(errorList)
                : Result<StepPackageIdentifier>.Success(new StepPackageIdentifier(id, semVersion));
        }

        public static StepPackageIdentifier Create(string id, SemanticVersion version) => Create(id, version.ToString());
        public static StepPackageIdentifier Create(string id, string version)
            => TryCreate(id, version) switch
            {
                ISuccessResult<StepPackageIdentifier> r => r.Value,
                IFailureResult<StepPackageIdentifier> fr => throw new DomainException("Could not create step package identifier. " + fr.ErrorString),
                _ => throw new DomainException($"Unknown error creating step package identifier from id \"{id}\" and version \"{version}\"")
            };

        public bool Equals(StepPackageIdentifier? other)
        {
            // Ids are compared case-sensitively and ordinally.
            return other != null
                && other.Id == Id
                && ((StrictSemanticVersion)other.Version).Equals((StrictSemanticVersion)Version);
        }

        public override bool Equals([NotNullWhen(true)] object obj) => Equals(obj as StepPackageIdentifier);

        /// <summary>
        /// The static object.Equals handles null on either side before it calls the instance
        /// Equals.
        /// </summary>
        public static bool operator ==(StepPackageIdentifier? left, StepPackageIdentifier? right) => Equals(left, right);

        public static bool operator !=(StepPackageIdentifier? left, StepPackageIdentifier? right) => !Equals(left, right);

        /// <summary>
        /// Built from the same id and StrictSemanticVersion used by Equals, so equal identifiers
        /// hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Id.GetHashCode(), ((StrictSemanticVersion)Version).GetHashCode());

        public override string ToString() => $"{Id} {Version}";
    }
}
