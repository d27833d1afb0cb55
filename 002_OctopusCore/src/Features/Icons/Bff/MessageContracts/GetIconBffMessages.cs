/*
 * Request and response contracts for the SVG icon endpoint. The request needs an icon id and may
 * carry a color, and the response carries the image stream with its content type.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Icons.Bff.MessageContracts
{
    [MessageContract]
    public class GetIconBffRequest: IRequest<GetIconBffRequest, GetIconBffResponse>
    {
        public GetIconBffRequest(string id)
        {
            Id = id;
        }

        [Required]
        public string Id { get; set; }

        /// <summary>
        /// When this is null or blank, the handler substitutes its default color.
        /// </summary>
        [Optional]
        public string Color { get; set; }
    }

    [MessageContract]
    public class GetIconBffResponse
    {
        /// <summary>
        /// The handler passes a MemoryStream over the rendered SVG bytes.
        /// </summary>
        public GetIconBffResponse(Stream image, string contentType)
        {
            Image = image;
            ContentType = contentType;
        }

        [Required]
        public Stream Image { get; set; }
        
        [Required]
        public string ContentType { get; set; }
        
    }
}
