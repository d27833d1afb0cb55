namespace Octopus.Core.Resources
{
    /// <summary>
    /// Names the API uses on the wire. The API key may come in a header of its own, in the NuGet
    /// header, or in the query string.
    /// </summary>
    public static class ApiConstants
    {
        public const string ApiKeyHttpHeaderName = "X-Octopus-ApiKey";
        public const string NugetApiKeyHeaderName = "X-NuGet-ApiKey";
        public const string ApiKeyQueryName = "ApiKey";

        /// <summary>
        /// HTTP method names as they come in a request.
        /// </summary>
        public static class Methods
        {
            public const string Head = "HEAD";
            public const string Get = "GET";
            public const string Put = "PUT";
            public const string Post = "POST";
        }
    }
}
