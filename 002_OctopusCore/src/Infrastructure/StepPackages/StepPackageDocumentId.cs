using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Infrastructure.StepPackages
{
    public class StepPackageDocumentId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        // This should really just be `StepId.MaxLength + Version.MaxLength + 1` (we add 1 for the dot n the middle.)
        // We can't do that though because referencing ColumnLengths causes a cyclic dependency.
        // We just make it somewhat straightforward to keep them in sync.
        public const int MaxLength = 449;

        /// <summary>
        /// Rejects empty ids and ids over 449 characters with a DomainException.
        /// </summary>
        public StepPackageDocumentId(string value) : base(value)
        {
            if (value.Length is < 1 or > MaxLength)
                throw new DomainException($"'Id' must be between 1 and {MaxLength} characters. Id with length {value.Length} is invalid: {value}");
        }

        /// <summary>
        /// The id of a step package from its step id and version, in the same "{Id}.{Version}" form.
        /// </summary>
        public StepPackageDocumentId(string stepId, object? version) : this($"{stepId}.{version}")
        {
        }

        public static StepPackageDocumentId FromStepPackageIdentifier(StepPackageIdentifier stepPackageIdentifier)
        {
            // Format is "{Id}.{Version}", so a 224-character id and a 224-character version yield
            // exactly 449 characters.
            return new StepPackageDocumentId($"{stepPackageIdentifier.Id}.{stepPackageIdentifier.Version}");
        }
    }
}
