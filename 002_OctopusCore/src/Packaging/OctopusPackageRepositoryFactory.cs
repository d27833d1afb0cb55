/*
 * Creates NuGet package repositories from a source string. File URIs get a local repository that
 * reads the path directly; anything else gets a data-service repository over an HTTP client with
 * long timeouts.
 */
using System;
using System.Net;
using log4net;
using NuGet;

namespace Octopus.Core.Packaging
{
    public class OctopusPackageRepositoryFactory : IPackageRepositoryFactory
    {
        readonly ILog log;
        readonly Func<Uri, IHttpClient> httpClientFactory;

        public OctopusPackageRepositoryFactory(ILog log)
        {
            this.log = log;
            this.httpClientFactory = uri =>
            {
                var client = new RedirectedHttpClient(uri);
                client.SendingRequest += (sender, args) =>
                {
                    // 600000 ms is 10 minutes for the whole request. ReadWriteTimeout is set only
                    // when the request is an HttpWebRequest and caps each stream read or write the
                    // same way.
                    args.Request.Timeout = 600000; //10 minutes
                    var httpWebRequest = args.Request as HttpWebRequest;
                    if (httpWebRequest != null)
                    {
                        httpWebRequest.ReadWriteTimeout = 600000; //10 minutes
                    }
                };
                return client;
            };
        }

        public IPackageRepository CreateRepository(string packageSource)
        {
            if (packageSource == null)
            {
                throw new ArgumentNullException("packageSource");
            }

            // A relative or malformed string makes the Uri constructor throw UriFormatException.
            var uri = new Uri(packageSource);
            if (uri.IsFile)
            {
                return new FastLocalPackageRepository(uri.LocalPath, log);
            }

            return new DataServicePackageRepository(httpClientFactory(uri));
        }
    }
}
