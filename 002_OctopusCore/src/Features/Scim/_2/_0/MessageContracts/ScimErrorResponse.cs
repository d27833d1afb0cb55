/*
 * Error body whose schemas list is fixed to the error message URN. It keeps the status as an
 * HttpStatusCode internally and exposes it to JSON as a string through Status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimErrorResponse : ScimResource
    {
        public ScimErrorResponse(string detail, HttpStatusCode statusCode, ScimErrorType? scimType) : base(new List<string> { "urn:ietf:params:scim:api:messages:2.0:Error" })
        {
            Detail = detail;
            StatusCode = statusCode;
            ScimType = scimType;
        }

        [Required]
        [JsonProperty(PropertyName = "detail")]
        public string Detail { get; set; }

        /// <summary>
        /// Default values are explicitly included for this property, so a null scimType is not
        /// dropped on account of being a default.
        /// </summary>
        [Optional]
        [JsonProperty(PropertyName = "scimType", DefaultValueHandling = DefaultValueHandling.Include)]
        public ScimErrorType? ScimType { get; set; }

        [Required]
        [JsonProperty(PropertyName = "status")]
        public string Status
        {
            // Serialized as the numeric code in decimal, so NotFound becomes "404".
            get => ((int)StatusCode).ToString("D");
            // Parsing accepts a number string such as "404" or an enum member name, ignoring case;
            // any other text makes Enum.Parse throw.
            set => StatusCode = Enum.Parse<HttpStatusCode>(value, true);
        }

        [JsonIgnore]
        public HttpStatusCode StatusCode { get; set; }
    }
}
