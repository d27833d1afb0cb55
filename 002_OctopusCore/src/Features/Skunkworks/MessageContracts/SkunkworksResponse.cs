/*
 * Returns the message text answering a Skunkworks command.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Skunkworks.MessageContracts
{
    [MessageContract]
    public class SkunkworksResponse
    {
        /// <summary>
        /// Constructor for deserialization. Message stays null.
        /// </summary>
        protected SkunkworksResponse() { }

        public SkunkworksResponse(string message)
        {
            Message = message;
        }

        [Required]
        public string Message { get; set; }
    }
}
