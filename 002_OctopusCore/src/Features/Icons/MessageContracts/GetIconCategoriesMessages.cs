/*
 * Contracts for the icon-category map: an empty system-scoped request, and a response that exposes
 * the dictionary under the JSON name categories.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Icons;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Icons.MessageContracts
{
    [MessageContract]
    public class GetIconCategoriesRequest : IRequest<GetIconCategoriesRequest, GetIconCategoriesResponse>, ISystemScoped
    {
    }

    [MessageContract]
    public class GetIconCategoriesResponse
    {
        public GetIconCategoriesResponse(IDictionary<string, string[]> categories)
        {
            // Keeps the given dictionary reference rather than copying it. The handler passes in
            // the loader's cached map.
            Categories = categories;
        }

        /// <summary>
        /// Unlike the all-icons response, this one has no initializer, so this constructor leaves
        /// Categories null.
        /// </summary>
        protected GetIconCategoriesResponse()
        {
        }

        [Required]
        [JsonProperty("categories")]
        public IDictionary<string, string[]> Categories { get; set; }
    }
}
