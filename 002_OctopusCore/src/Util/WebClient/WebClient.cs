/*
 * Wraps one HttpClient per WebClient instance with a 30-second timeout for string GET and POST
 * calls. Both methods read the body before checking the status, so a failure throws
 * StatusCodeException carrying the server's response text. The Autofac module registers the class
 * as IWebClient, shared within a lifetime scope.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Http;

namespace Octopus.Core.Util.WebClient
{
    class WebClient : IWebClient
    {
        readonly HttpClient client;

        public WebClient(IOctopusHttpClientFactory httpClientFactory)
        {
            // The client lives as long as this instance, which Autofac shares across one lifetime
            // scope.
            client = httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task<string> DownloadString(Uri uri, CancellationToken cancellationToken)
        {
            try
            {
                var response = await client.GetAsync(uri, cancellationToken);
                var content = await response.Content.ReadAsStringAsync(cancellationToken);

                // The error body is read first, so it ends up in the exception message.
                if (!response.IsSuccessStatusCode)
                    throw new StatusCodeException(response.StatusCode, content);
                
                return content;
            }
            catch (OperationCanceledException e)
            {
                // Covers the client's own 30-second timeout and caller cancellation alike; both
                // surface as TimeoutException with the original as inner exception.
                throw new TimeoutException("Request timed out", e);
            }
        }

        public async Task<string> UploadString(Uri address, string data, CancellationToken cancellationToken)
        {
            // The string is sent as raw UTF-8 bytes with no content type set here; unlike
            // DownloadString, cancellation is not translated.
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(data));
            var response = await client.PostAsync(address, content, cancellationToken);

            var responseData = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new StatusCodeException(response.StatusCode, responseData);
            
            return responseData;
        }
    }

    public class WebClientModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // InstancePerLifetimeScope gives one WebClient per Autofac lifetime scope.
            builder.RegisterType<WebClient>().As<IWebClient>().InstancePerLifetimeScope();
        }
    }
}
