/*
 * Request for the notes of several packages in one space, answered by ListPackageNotesResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class ListPackageNotesRequest : IRequest<ListPackageNotesRequest, ListPackageNotesResponse>,  ISpaceScoped
    {
        [Required] public SpaceId SpaceId { get; set; } = null!;
        
        /// <summary>
        /// Starts as an empty array rather than null, so an omitted list arrives as an empty one.
        /// </summary>
        [Optional]
        public PackageKeyString[] PackageIds { get; set; } = [];
    }
}
