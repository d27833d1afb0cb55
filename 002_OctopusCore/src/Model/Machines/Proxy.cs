/*
 * A network proxy owned by a space, with a name unique within that space. Only Id, Name, SpaceId
 * and DataVersion are mapped directly. Host, port, type and credentials all live in one JsonColumn
 * record, and each private setter swaps in a modified copy of that record. The Change methods are
 * the only way to alter it, and they trim text, check the port, and keep username and password
 * consistent.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Halibut;
using Halibut.Transport.Proxy;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Machines
{
    [UniqueConstraint("ProxyNameUniquePerSpace", "A proxy with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    public class Proxy : IDocument, ICanChangeSpace, ICanBeFullTableCached
    {
        protected JsonColumn Json { get; set; }

        protected Proxy(SpaceId spaceId, string id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            // Starts with an empty record so the getters below can read Json before any setter
            // runs.
            Json = new JsonColumn();
        }

        [JsonConstructor]
        public Proxy(SpaceId spaceId, string id, string name, string host) : this(spaceId, id, name)
        {
            Host = host;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public SpaceId SpaceId { get; private set; }

        [NotMapped]
        public string Host
        {
            get => Json.Host;
            // Records are immutable, so every setter replaces the whole Json record with a changed
            // copy rather than editing it in place.
            private set => Json = Json with { Host = value };
        }

        [NotMapped]
        public int Port
        {
            get => Json.Port;
            private set => Json = Json with { Port = value };
        }

        [NotMapped]
        public ProxyType ProxyType
        {
            get => Json.ProxyType;
            private set => Json = Json with { ProxyType = value };
        }

        [NotMapped]
        public string? Username
        {
            get => Json.Username;
            private set => Json = Json with { Username = value };
        }

        [NotMapped]
        public SensitiveString? Password
        {
            get => Json.Password;
            private set => Json = Json with { Password = value };
        }

        [ExcludeFromAuditDiff]
        public byte[] DataVersion { get; private set; }

        public void ChangeName(string name)
        {
            Name = name.Trim();
        }

        public void ChangeHost(string host)
        {
            Host = host.Trim();
        }

        public void ChangePort(int port)
        {
            // Accepts exactly the TCP port range; for example, 70000 throws and the port keeps its
            // old value.
            if (port < 0 || port > 65535)
            {
                throw new DomainException("Port must be between 0 and 65535 inclusive.");
            }
            Port = port;
        }

        public void ChangeProxyType(ProxyType proxyType)
        {
            ProxyType = proxyType;
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public ProxyDetails ToProxyDetails()
        {
            // Hands Halibut the plain password text, or null when no password is set.
            return new ProxyDetails(Host, Port, ProxyType, Username, Password?.Value);
        }

        /// <summary>
        /// The steps run in order, and later ones win. A blank username clears both username and
        /// password. A non-blank new password is stored, but passwordHasValue false then clears it
        /// anyway. A null or blank password with passwordHasValue null or true keeps the existing
        /// password.
        /// </summary>
        public void ChangeCredentials(string? username, bool? passwordHasValue, SensitiveString? password)
        {
            Username = string.IsNullOrWhiteSpace(username) ? null : username;

            if (password is not null && !string.IsNullOrWhiteSpace(password.Value))
            {
                Password = password;
            }

            if (passwordHasValue == false)
            {
                Password = null;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                Password = null;
            }
        }

        public record JsonColumn
        {
            public string? Host { get; init; }
            public int Port { get; init; }
            public ProxyType ProxyType { get; init; }
            public string? Username { get; init; }
            public SensitiveString? Password { get; init; }
        }
    }
}
