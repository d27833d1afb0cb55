/*
 * Reads communications ports, the insecure gRPC listener flag, a WebSocket prefix and a Redis
 * connection string from the key-value store, with built-in defaults. The writable subclass adds
 * setters for all of these except the Redis string. Every read and write uses
 * ProtectionLevel.None.
 */
#nullable disable
using System;
using Octopus.Configuration;

namespace Octopus.Core.Configuration
{
    public class CommunicationsConfiguration : ICommunicationsConfiguration
    {
        public const string ServicesPortSettingName = "Octopus.Communications.ServicesPort";
        public const string GrpcServicesPortSettingName = "Octopus.Communications.GrpcServicesPort";
        public const string GrpcServicesInsecureListenerSettingName = "Octopus.Communications.GrpcInsecureListener";
        public const string WebSocketPrefixSettingName = "Octopus.Communications.WebSocketPrefix";
        public const string RedisPRQConnectionStringName = "Octopus.Communications.RedisPRQConnectionString";
        public const string RedisConnectionStringEnvVarName = "OCTOPUS__Redis__ConnectionString";

        private readonly IKeyValueStore settings;

        public CommunicationsConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// These defaults apply when a key is absent: 10943 for services, 8443 for gRPC, false for
        /// the insecure listener and null for the prefix.
        /// </summary>
        public int ServicesPort => settings.Get(ServicesPortSettingName, 10943, ProtectionLevel.None);

        public int GrpcServicesPort => settings.Get(GrpcServicesPortSettingName, 8443, ProtectionLevel.None);

        public bool GrpcServicesInsecureListener => settings.Get(GrpcServicesInsecureListenerSettingName, false, ProtectionLevel.None);

        public string WebSocketPrefix => settings.Get<string>(WebSocketPrefixSettingName, null, ProtectionLevel.None);

        /// <summary>
        /// The stored value wins. The environment variable is read only when the stored value is
        /// null, and it is read on each access. The result can still be null when neither is set.
        /// </summary>
        public string RedisPRQConnectionString => settings.Get<string>(RedisPRQConnectionStringName, null, ProtectionLevel.None) ?? Environment.GetEnvironmentVariable(RedisConnectionStringEnvVarName);
    }

    /// <summary>
    /// Keeps its own writable reference beside the base class's read-only one. Both point at the
    /// same store passed to the constructor.
    /// </summary>
    public class WritableCommunicationsConfiguration : CommunicationsConfiguration, IWritableCommunicationsConfiguration
    {
        private readonly IWritableKeyValueStore settings;

        public WritableCommunicationsConfiguration(IWritableKeyValueStore settings) : base(settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Each setter returns the store's bool result unchanged. No setter exists for the Redis
        /// string, so it can come only from the stored key or the environment variable.
        /// </summary>
        public bool SetServicesPort(int port) => settings.Set(ServicesPortSettingName, port, ProtectionLevel.None);
        public bool SetGrpcServicesPort(int port) => settings.Set(GrpcServicesPortSettingName, port, ProtectionLevel.None);
        public bool SetGrpcServicesInsecureListener(bool enabled) => settings.Set(GrpcServicesInsecureListenerSettingName, enabled, ProtectionLevel.None);
        public bool SetWebSocketPrefix(string prefix) => settings.Set(WebSocketPrefixSettingName, prefix, ProtectionLevel.None);
    }
}
