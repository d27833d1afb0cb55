/*
 * Persists one step package as a row in the StepPackage table: its identifier split into StepId
 * and Version, optional metadata, and the zip archive bytes. The public constructor checks its
 * inputs and derives Id, and the extension method rebuilds the identifier from the stored strings.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.StepPackages;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.StepPackages
{
    [Table("StepPackage")]
    public sealed class StepPackageDocument : IId<StepPackageDocumentId>, ICanBePersisted
    {
        private StepPackageDocument()
        {
            // for Entity framework
        }

        public StepPackageDocument(StepPackageIdentifier identifier, string? metadata, byte[] zipArchive)
        {
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            if (zipArchive == null) throw new ArgumentNullException(nameof(zipArchive));
            // A zero-length archive is refused with a DomainException naming the identifier.
            if (zipArchive.Length < 1)
                throw new DomainException($"Error creating step package document for {identifier}: step package content must not be empty.");

            // Id joins step id and version with a dot, so step id foo at version 1.2.0 gives
            // foo.1.2.0.
            Id = StepPackageDocumentId.FromStepPackageIdentifier(identifier);
            StepId = identifier.Id;
            Version = identifier.Version.ToString();
            Metadata = metadata;
            ZipArchive = zipArchive;
        }

        /// <summary>
        /// The null! only quiets nullability warnings; the values come from the constructor or from
        /// Entity Framework loading the row.
        /// </summary>
        public StepPackageDocumentId Id { get; private set; } = null!;
        public string? StepId { get; private set; } = null!;
        public string? Version { get; private set; } = null!;
        public string? Metadata { get; private set; }
        public byte[] ZipArchive { get; private set; } = null!;
    }
    
    public static class StepPackageDocumentExtensionMethods
    {
        public static StepPackageIdentifier GetStepPackageIdentifier(this StepPackageDocument document)
        {
            return StepPackageIdentifier.Create(document.StepId, document.Version);
        }
    }
}
