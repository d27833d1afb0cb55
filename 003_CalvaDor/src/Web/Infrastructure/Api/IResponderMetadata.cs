namespace CalvaDor.Web.Infrastructure.Api
{
    // Marker interface to indicate that the given responder defines metadata information, that can be used to map to an OpenAPI document definition
    public interface IResponderMetadata
    {
        /// <summary>
        /// Route parameters used to describe the endpoint in an OpenAPI document.
        /// </summary>
        object NancyParameters { get; }
    }
}
