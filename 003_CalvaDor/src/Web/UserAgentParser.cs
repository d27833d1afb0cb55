/*
 * Classifies the calling client from request headers and, for the .NET client, reads its version.
 * Header access goes through a HeaderGetterCallback so any carrier can be used; the
 * IHeaderDictionary overloads plug in HeaderDictionaryGetterCallback. GetUserAgentHeaderValue
 * chooses the header, GuessUserAgent matches product-name prefixes, and CallerOctopusClientVersion
 * parses a version only when the .NET client matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Versioning.Semver;

namespace CalvaDor.Web
{
    public static class UserAgentParser
    {
        public enum UserAgent
        {
            Unknown,
            OctopusDotNetClient,
            OctopusFrontend,
        }

        const string OctopusDotNetClientProductName = "OctopusClient-dotnet";
        const string OctopusFrontendClientProductName = "OctopusClient-js";
        const string OctopusTypeScriptClientProductName = "ts-octopusdeploy";

        public static UserAgent GuessUserAgent(this IHeaderDictionary headers)
        {
            return GuessUserAgent(headers, HeaderDictionaryGetterCallback);
        }

        public static UserAgent GuessUserAgent<T>(T carrier, HeaderGetterCallback<T> getter)
        {
            var userAgentHeader = GetUserAgentHeaderValue(carrier, getter);
            if (userAgentHeader == null) return UserAgent.Unknown;
            return GuessUserAgent(userAgentHeader);
        }

        public static string GetUserAgentHeaderValue(this IHeaderDictionary headers)
        {
            return GetUserAgentHeaderValue(headers, HeaderDictionaryGetterCallback);
        }

        /// <summary>
        /// The header named by ApiConstants.OctopusUserAgentHeaderName takes priority over
        /// User-Agent. Only the single-value output is read, so with HeaderDictionaryGetterCallback
        /// a header sent with several values counts as absent.
        /// </summary>
        public static string GetUserAgentHeaderValue<T>(T carrier, HeaderGetterCallback<T> getter)
        {
            getter(carrier, ApiConstants.OctopusUserAgentHeaderName, out var octopusUserAgent, out _);
            if (octopusUserAgent != null) return octopusUserAgent;

            getter(carrier, "User-Agent", out var userAgent, out _);
            return userAgent;
        }

        public static SemanticVersion CallerOctopusClientVersion(this IHeaderDictionary headers)
        {
            return CallerOctopusClientVersion(headers, HeaderDictionaryGetterCallback);
        }

        public static SemanticVersion CallerOctopusClientVersion<T>(T carrier, HeaderGetterCallback<T> getter)
        {
            var userAgentHeader = GetUserAgentHeaderValue(carrier, getter);
            if (userAgentHeader != null) return CallerOctopusClientVersion(userAgentHeader);
            return null;
        }

        public static SemanticVersion CallerOctopusClientVersion(string rawUserAgent)
        {
            if (GuessUserAgent(rawUserAgent) != UserAgent.OctopusDotNetClient) return null;

            // For example, "OctopusClient-dotnet/14.3.0 (Windows)" becomes
            // "OctopusClient-dotnet/14.3.0", then splits into ["OctopusClient-dotnet", "14.3.0"],
            // giving version 14.3.0. A first token with no '/' yields null.
            var topLevelProductName = rawUserAgent.Split(' ').First().Split('/');

            if (topLevelProductName.Length > 1)
                return new SemanticVersion(topLevelProductName[1]);
            return null;
        }

        /// <summary>
        /// StartsWith without a StringComparison is case-sensitive, so "octopusclient-dotnet/1.0"
        /// is Unknown. The match is on the prefix only, so any text after the product name still
        /// matches.
        /// </summary>
        static UserAgent GuessUserAgent(string userAgentHeader)
        {
            if (string.IsNullOrWhiteSpace(userAgentHeader))
                return UserAgent.Unknown;
            if (userAgentHeader.StartsWith(OctopusDotNetClientProductName))
                return UserAgent.OctopusDotNetClient;
            if (userAgentHeader.StartsWith(OctopusFrontendClientProductName))
                return UserAgent.OctopusFrontend;

            // OctopusTypeScriptClientProductName is not currently handled.

            return UserAgent.Unknown;
        }

        [PublicAPI]
        public delegate void HeaderGetterCallback<in TCarrier>(TCarrier carrier,
                                                               string fieldName,
                                                               out string fieldValue,
                                                               out IEnumerable<string> fieldValues);

        /// <summary>
        /// A missing header or one with no values leaves both outputs null. Exactly one value sets
        /// fieldValue. Two or more values set only fieldValues.
        /// </summary>
        public static void HeaderDictionaryGetterCallback(IHeaderDictionary carrier, string fieldName, out string fieldValue, out IEnumerable<string> fieldValues)
        {
            fieldValue = null;
            fieldValues = null;
            if (!carrier.TryGetValue(fieldName, out var values) || values.Count == 0) return;
            if (values.Count == 1) fieldValue = values[0];
            else fieldValues = values;
        }
    }
}
