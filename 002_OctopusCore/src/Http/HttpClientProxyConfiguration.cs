/*
 * Turns the shared proxy settings into the three values an HttpClientHandler needs; with proxying
 * disabled every property keeps its default, so no proxy is used.
 */
using System;
using System.Net;
using Octopus.Shared.Configuration;

namespace Octopus.Core.Http;

public class HttpClientProxyConfiguration
{
    public bool UseProxy { get; set; } = false;
    public IWebProxy? Proxy { get; set; } = null;
    public ICredentials? DefaultProxyCredentials { get; set; } = null;

    public HttpClientProxyConfiguration(IProxyConfiguration config)
    {
        if (!config.ProxyEnabled())
        {
            return;
        }
        
        UseProxy = true;
        // A custom proxy returns early, so the default-proxy branch below is skipped; its
        // credentials ride on the WebProxy itself.
        if (config.UsingCustomProxy())
        {
            var uri = new UriBuilder("http", config.CustomProxyHost, config.CustomProxyPort).Uri;
            var proxy = new WebProxy(uri)
            {
                Credentials = config.UsingDefaultCredentials() ? new NetworkCredential() : new NetworkCredential(config.CustomProxyUsername, config.CustomProxyPassword)
            };

            Proxy = proxy;
            return;
        }

        // Without a custom proxy, Proxy stays null, so the handler uses the system default proxy
        // and only its credentials are set here.
        if (config.UseDefaultProxy)
        {
            DefaultProxyCredentials = config.UsingDefaultCredentials() ? CredentialCache.DefaultNetworkCredentials : new NetworkCredential(config.CustomProxyUsername, config.CustomProxyPassword);
        }
    }
}
