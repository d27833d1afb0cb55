/*
 * Fluent setters for HttpClientHandler: each changes the handler passed in and returns that same
 * handler, so calls can chain while the handler is built.
 */
using System.Net;
using System.Net.Http;

namespace Octopus.Core.Http;
public static class HttpClientHandlerExtensionMethods
{
    public static HttpClientHandler UseAutomaticDecompression(this HttpClientHandler handler, DecompressionMethods decompression)
    {
        handler.AutomaticDecompression = decompression;
        return handler;
    }
    
    public static HttpClientHandler UseProxyConfiguration(this HttpClientHandler handler, HttpClientProxyConfiguration config)
    {
        // With proxying off, only UseProxy is cleared; Proxy and credentials keep whatever the
        // handler already had.
        if (!config.UseProxy)
        {
            handler.UseProxy = false;
            return handler;
        }
        
        handler.UseProxy = true;
        handler.Proxy = config.Proxy;
        handler.DefaultProxyCredentials = config.DefaultProxyCredentials;
        return handler;
    }
}
