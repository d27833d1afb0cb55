// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// A server that commands other machines is not rebuilt here: these are the values the program builds and compares,
// with real equality and parsing; nothing here opens a connection to an agent.
using Halibut.Diagnostics;
using Halibut.Transport.Proxy;

namespace Halibut.Transport.Proxy
{
    public enum ProxyType
    {
        None,
        HTTP,
        SOCKS4,
        SOCKS5,
        Http = HTTP,
        Socks4 = SOCKS4,
        Socks5 = SOCKS5
    }
}

namespace Halibut
{
    /// <summary>A proxy to reach an agent through.</summary>
    public class ProxyDetails : IEquatable<ProxyDetails>
    {
        public ProxyDetails(string host, int port, ProxyType type, string userName = null, string password = null)
        {
            Host = host;
            Port = port;
            Type = type;
            UserName = userName;
            Password = password;
        }

        public string Host { get; }
        public int Port { get; }
        public ProxyType Type { get; }
        public string UserName { get; }
        public string Password { get; }

        public bool Equals(ProxyDetails other) => other is not null && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase) && Port == other.Port && Type == other.Type && UserName == other.UserName && Password == other.Password;
        public override bool Equals(object obj) => Equals(obj as ProxyDetails);
        public override int GetHashCode() => HashCode.Combine(Host?.ToLowerInvariant(), Port, Type, UserName);
        public override string ToString() => $"{Type} proxy {Host}:{Port}";
    }

    /// <summary>
    /// The address of an agent (https://host:port/ for a listening one, poll://subscription/ for a
    /// polling one) and the certificate thumbprint it must present. Two end points are equal when
    /// the address, thumbprint and proxy are.
    /// </summary>
    public class ServiceEndPoint : IEquatable<ServiceEndPoint>
    {
        public ServiceEndPoint(string baseUri, string remoteThumbprint, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits)
            : this(new Uri(baseUri), remoteThumbprint, null, halibutTimeoutsAndLimits)
        {
        }

        public ServiceEndPoint(Uri baseUri, string remoteThumbprint, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits)
            : this(baseUri, remoteThumbprint, null, halibutTimeoutsAndLimits)
        {
        }

        public ServiceEndPoint(string baseUri, string remoteThumbprint, ProxyDetails proxy)
            : this(new Uri(baseUri), remoteThumbprint, proxy, null)
        {
        }

        public ServiceEndPoint(Uri baseUri, string remoteThumbprint, ProxyDetails proxy)
            : this(baseUri, remoteThumbprint, proxy, null)
        {
        }

        public ServiceEndPoint(string baseUri, string remoteThumbprint, ProxyDetails proxy, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits)
            : this(new Uri(baseUri), remoteThumbprint, proxy, halibutTimeoutsAndLimits)
        {
        }

        public ServiceEndPoint(Uri baseUri, string remoteThumbprint, ProxyDetails proxy, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits)
        {
            BaseUri = NormalizeBaseUri(baseUri ?? throw new ArgumentNullException(nameof(baseUri)));
            RemoteThumbprint = remoteThumbprint;
            Proxy = proxy;
            TimeoutsAndLimits = halibutTimeoutsAndLimits ?? HalibutTimeoutsAndLimits.RecommendedValues();
            PollingRequestQueueTimeout = TimeoutsAndLimits.PollingRequestQueueTimeout;
            RetryListeningSleepInterval = TimeoutsAndLimits.RetryListeningSleepInterval;
            RetryCountLimit = TimeoutsAndLimits.RetryCountLimit;
            ConnectionErrorRetryTimeout = TimeoutsAndLimits.ConnectionErrorRetryTimeout;
            TcpClientConnectTimeout = TimeoutsAndLimits.TcpClientConnectTimeout;
        }

        public Uri BaseUri { get; }
        public string RemoteThumbprint { get; }
        public ProxyDetails Proxy { get; }
        public HalibutTimeoutsAndLimits TimeoutsAndLimits { get; }

        public TimeSpan PollingRequestQueueTimeout { get; set; }
        public TimeSpan RetryListeningSleepInterval { get; set; }
        public int RetryCountLimit { get; set; }
        public TimeSpan ConnectionErrorRetryTimeout { get; set; }
        public TimeSpan TcpClientConnectTimeout { get; set; }

        public bool IsWebSocketEndpoint => BaseUri.Scheme is "wss" or "ws";
        public bool IsPollingEndpoint => BaseUri.Scheme == "poll";

        /// <summary>A base address always ends with "/" and has a lower-case scheme and host.</summary>
        internal static Uri NormalizeBaseUri(Uri uri)
        {
            if (!uri.IsAbsoluteUri) return uri;
            var builder = new UriBuilder(uri) { Scheme = uri.Scheme.ToLowerInvariant(), Host = uri.Host.ToLowerInvariant() };
            if (!builder.Path.EndsWith("/")) builder.Path += "/";
            return builder.Uri;
        }

        public bool Equals(ServiceEndPoint other)
            => other is not null && BaseUri.Equals(other.BaseUri) && string.Equals(RemoteThumbprint, other.RemoteThumbprint, StringComparison.OrdinalIgnoreCase) && Equals(Proxy, other.Proxy);

        public override bool Equals(object obj) => Equals(obj as ServiceEndPoint);
        public override int GetHashCode() => HashCode.Combine(BaseUri, RemoteThumbprint?.ToUpperInvariant(), Proxy);
        public static bool operator ==(ServiceEndPoint left, ServiceEndPoint right) => Equals(left, right);
        public static bool operator !=(ServiceEndPoint left, ServiceEndPoint right) => !Equals(left, right);
        public override string ToString() => BaseUri.ToString();
    }

    /// <summary>A call to an agent failed (it could not be reached, or it answered with an error).</summary>
    public class HalibutClientException : Exception
    {
        public HalibutClientException(string message) : base(message)
        {
        }

        public HalibutClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace Halibut.Diagnostics
{
    /// <summary>Timeouts and limits of agent connections.</summary>
    public class HalibutTimeoutsAndLimits
    {
        public TimeSpan PollingRequestQueueTimeout { get; set; }
        public TimeSpan RetryListeningSleepInterval { get; set; }
        public int RetryCountLimit { get; set; }
        public TimeSpan ConnectionErrorRetryTimeout { get; set; }
        public TimeSpan TcpClientConnectTimeout { get; set; }
        public bool TcpKeepAliveEnabled { get; set; }
        public bool TcpNoDelay { get; set; }
        public bool UseAsyncListener { get; set; }
        public int? MaximumActiveTcpConnectionsPerPollingSubscription { get; set; }

        public static HalibutTimeoutsAndLimits RecommendedValues() => new()
        {
            PollingRequestQueueTimeout = TimeSpan.FromMinutes(2),
            RetryListeningSleepInterval = TimeSpan.FromSeconds(1),
            RetryCountLimit = 5,
            ConnectionErrorRetryTimeout = TimeSpan.FromMinutes(5),
            TcpClientConnectTimeout = TimeSpan.FromSeconds(60),
            TcpKeepAliveEnabled = true
        };
    }
}
