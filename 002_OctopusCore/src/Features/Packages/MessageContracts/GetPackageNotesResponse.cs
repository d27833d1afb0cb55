/*
 * Response carrying a package's notes text, which is optional and may be null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class GetPackageNotesResponse
    {
        [Optional]
        public string? PackageNotes { get; set; }
    }
}
