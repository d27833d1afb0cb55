/*
 * Routes requests to the proxy that OrcaProxyFactory finds for each destination host, and never
 * bypasses a proxy. Proxy credentials come from the user-info part of the proxy URI, and replacing
 * the credentials object throws.
 */
using System;
using System.Net;

namespace Octopus.Core.Orca
{
    public class OrcaWebProxy : IWebProxy
    {
        readonly OrcaWebProxyCredentials credentials = new OrcaWebProxyCredentials();

        public Uri? GetProxy(Uri destination)
        {
            return OrcaProxyFactory.FindProxy(destination.Host);
        }

        /// <summary>
        /// Returning false for every host means the proxy choice always comes from GetProxy.
        /// </summary>
        public bool IsBypassed(Uri host)
        {
            // We don't bypass proxies for any of our remote server communication
            return false;
        }

        public ICredentials? Credentials
        { 
            get => credentials;
            set => throw new NotImplementedException();
        }

        public class OrcaWebProxyCredentials : ICredentials
        {
            /// <summary>
            /// The URI passed in is used as is, so the credentials are the user name and password
            /// written in it.
            /// </summary>
            public NetworkCredential? GetCredential(Uri uri, string authType)
            {
                return OrcaProxyFactory.GetNetworkCredential(uri);
            }
        }
    }
}
