/*
 * Returns document type resources as a required list. The property has no initializer, so an
 * instance made through the protected constructor holds null until it is assigned, unlike the
 * agents and categories responses.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventDocumentTypesResponse
    {
        public GetEventDocumentTypesResponse(List<DocumentTypeResource> documentTypeResources)
        {
            DocumentTypeResources = documentTypeResources;
        }

        protected GetEventDocumentTypesResponse() {}

        [Required]
        public List<DocumentTypeResource> DocumentTypeResources { get; set; }
    }
}
