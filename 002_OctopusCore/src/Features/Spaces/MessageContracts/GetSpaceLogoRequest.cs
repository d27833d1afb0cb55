/*
 * Request and response for fetching a space's logo at system scope. The request names the space by
 * a required SpaceId, and the response returns the image as raw bytes together with its required
 * content type string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class GetSpaceLogoRequest : IRequest<GetSpaceLogoRequest, GetSpaceLogoResponse>, ISystemScoped
    {
        protected GetSpaceLogoRequest() { }
        public GetSpaceLogoRequest(SpaceId id)
        {
            ID = id;
        }

        [Required]
        public SpaceId ID { get; set; }
    }

    [MessageContract]
    public class GetSpaceLogoResponse
    {
        protected GetSpaceLogoResponse() { }
        /// <summary>
        /// Both values are stored as given, and the byte array is not copied.
        /// </summary>
        public GetSpaceLogoResponse(byte[] image, string contentType)
        {
            Image = image;
            ContentType = contentType;
        }

        [Required]
        public byte[] Image { get; set; }

        [Required]
        public string ContentType { get; set; }
    }
}
