/*
 * Resolves, per destination host, an outbound proxy and whether certificate errors may be ignored,
 * reading both from environment variables whose names are built from a prefix plus a sanitized
 * host name. Both answers are cached per host, ignoring case, behind separate locks, so each
 * variable is read once until ClearCaches empties both caches.
 * ShouldIgnoreCertificateValidationErrors calls FindProxy while holding its own lock, so its lock
 * is always taken before the proxy lock and never the other way round. It also turns the user-info
 * part of a proxy URI into network credentials.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Serilog;
using Environment = System.Environment;

namespace Octopus.Core.Orca
{
    public static class OrcaProxyFactory
    {
        const string ProxyEnvVarPrefix = "OCTOPUS_ORCA_PROXY";
        const string IgnoreCertErrorsEnvVarPrefix = "OCTOPUS_ORCA_PROXY_IGNORE_CERT_ERRORS";

        /// <summary>
        /// Null values are cached too, so a host with no proxy variable is not looked up again
        /// until ClearCaches runs.
        /// </summary>
        static readonly Dictionary<string, Uri?> ProxyCache = new(StringComparer.OrdinalIgnoreCase);
        static readonly object ProxyCacheLock = new();

        static readonly Dictionary<string, bool> IgnoreCertErrorsCache = new(StringComparer.OrdinalIgnoreCase);
        static readonly object IgnoreCertErrorsCacheLock = new();

        static readonly ILogger Logger = Log.Logger.ForContext(typeof(OrcaProxyFactory));

        public static Uri? FindProxy(string host)
        {
            lock (ProxyCacheLock)
            {
                if (!ProxyCache.TryGetValue(host, out var proxyServer))
                {
                    var proxyServerUriString = GetEnvironmentVariableForHost(ProxyEnvVarPrefix, host);
                    if (proxyServerUriString == null)
                    {
                        proxyServer = null;
                    }
                    else
                    {
                        // An invalid URI string throws here before the cache is updated, so the
                        // next call for the same host reads the variable again and throws again.
                        proxyServer = new Uri(proxyServerUriString);
                        // The chosen components leave out the user-info part, so a user name and
                        // password written into the proxy URI do not reach the log.
                        Logger.Information("Using proxy {ProxyServer} for host {Host}",
                            proxyServer.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped), host);
                    }
                    ProxyCache.Add(host, proxyServer);
                }

                return proxyServer;
            }
        }

        /// <summary>
        /// Returns true only when the host has a proxy and its ignore variable parses as true; a
        /// missing or unparseable value gives false, and the result is cached for the host either
        /// way.
        /// </summary>
        public static bool ShouldIgnoreCertificateValidationErrors(string host)
        {
            lock (IgnoreCertErrorsCacheLock)
            {
                if (!IgnoreCertErrorsCache.TryGetValue(host, out var result))
                {
                    // If we aren't using a proxy there is no point ignoring certificate validation errors
                    if (FindProxy(host) == null)
                    {
                        result = false;
                    }
                    else
                    {
                        var ignoreServerCertificateValidationEnvVar = GetEnvironmentVariableForHost(IgnoreCertErrorsEnvVarPrefix, host);
                        if (ignoreServerCertificateValidationEnvVar == null)
                        {
                            result = false;
                        }
                        else if (bool.TryParse(ignoreServerCertificateValidationEnvVar, out var ignoreServerCertificateValidationEnvVarBool))
                        {
                            result = ignoreServerCertificateValidationEnvVarBool;
                            if (result)
                            {
                                Logger.Information("Ignoring certificate validation errors for host {Host}", host);
                            }
                        }
                        else
                        {
                            // An unparseable value such as "yes" is logged as a warning with the
                            // variable's name and value, and is treated as false.
                            result = false;
                            Logger.Warning("Could not parse environment variable {EnvironmentVariableName} value {EnvironmentVariableValue} for host {Host}.",
                                GetSafeEnvironmentVariableName(IgnoreCertErrorsEnvVarPrefix, host),
                                ignoreServerCertificateValidationEnvVar,
                                host);
                        }
                    }

                    IgnoreCertErrorsCache.Add(host, result);
                }

                return result;
            }
        }

        /// <summary>
        /// The two caches are cleared one after another, not as one step, so a lookup that runs
        /// between the two clears can still find an old entry in the second cache.
        /// </summary>
        public static void ClearCaches()
        {
            lock (ProxyCacheLock)
            {
                ProxyCache.Clear();
            }

            lock (IgnoreCertErrorsCacheLock)
            {
                IgnoreCertErrorsCache.Clear();
            }
        }

        static string? GetEnvironmentVariableForHost(string prefix, string host)
        {
            return Environment.GetEnvironmentVariable(GetSafeEnvironmentVariableName(prefix, host));
        }

        /// <summary>
        /// Underscores are doubled before dots and hyphens become underscores, so the new
        /// underscores are not doubled. For example, host "my-host.example_a.com" with the proxy
        /// prefix gives "OCTOPUS_ORCA_PROXY_MY_HOST_EXAMPLE__A_COM".
        /// </summary>
        public static string GetSafeEnvironmentVariableName(string envVarNamePrefix, string host)
        {
            var hostSafeForEnvVarName = host.Replace("_", "__")
                .Replace('.', '_')
                .Replace('-', '_')
                .ToUpperInvariant();

            return $"{envVarNamePrefix}_{hostSafeForEnvVarName}";
        }

        /// <summary>
        /// Returns null when the URI has no user-info part; otherwise the text before the first
        /// colon is the user name and the rest is the password.
        /// </summary>
        public static NetworkCredential? GetNetworkCredential(Uri uri)
        {
            if (string.IsNullOrEmpty(uri.UserInfo))
                return null;

            // Splitting into at most two parts keeps later colons in the password; "user:pa:ss"
            // gives user "user" and password "pa:ss", and "user" alone gives an empty password.
            var credentialParts = uri.UserInfo.Split(':', 2);
            NetworkCredential? credential;

            switch (credentialParts.Length)
            {
                case 1:
                    credential = new NetworkCredential(credentialParts[0], string.Empty);
                    break;
                case 2:
                    credential = new NetworkCredential(credentialParts[0], credentialParts[1]);
                    break;
                default:
                    credential = null;
                    break;
            }

            return credential;
        }
    }
}
