/*
 * Represents a gRPC client registered with a random authentication token, of which the entity
 * keeps only the hash. GenerateAuthenticationToken produces the secret, and the public constructor
 * or UpdateAuthenticationToken hashes it. The paired EF configuration keys the table by ClientId
 * and adds a row-version column. A unique constraint on the stored hash stops two clients from
 * sharing a token.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Grpc;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Grpc
{
    [UniqueConstraint("GrpcClient_ClientId", "An error occurred when generating an authentication token.", nameof(AuthenticationTokenHashed))]
    [System.ComponentModel.DataAnnotations.Schema.Table(nameof(GrpcClient))]
    public class GrpcClient : Aggregate, IId<GrpcClientId>, IAmExcludedFromAuditFilterDocumentTypes
    {
        const int AuthenticationTokenBytes = 32; // 256 bits of entropy

        [JsonConstructor]
        protected GrpcClient(GrpcClientId clientId, EncodedPasswordHash authenticationTokenHashed, GrpcClientType clientType)
        {
            ClientId = clientId;
            AuthenticationTokenHashed = authenticationTokenHashed;
            ClientType = clientType;
        }

        /// <summary>
        /// Hashes the plain token with the Kubernetes monitor token hasher, then chains to the
        /// protected constructor. The JSON deserializer uses that constructor to load the
        /// already-hashed value.
        /// </summary>
        public GrpcClient(GrpcClientId clientId, string authenticationToken, GrpcClientType clientType) : this(clientId, PasswordHasher.ForKubernetesMonitorAuthenticationToken.Hash(authenticationToken), clientType)
        {

        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public GrpcClientId Id => ClientId;

        public GrpcClientId ClientId { get; private set; }
        public EncodedPasswordHash AuthenticationTokenHashed { get; private set; }
        public GrpcClientType ClientType { get; private set; }

        public static string GenerateAuthenticationToken()
        {
            // Per the .NET docs, this is the replacement for the now obsolete RNGCryptoServiceProvider
            var randomNumberGenerator = RandomNumberGenerator.Create();
            var tokenBytes = new byte[AuthenticationTokenBytes];
            randomNumberGenerator.GetBytes(tokenBytes);
            // Thirty-two bytes encode to 44 Base64 characters, one of them '=' padding. Dropping
            // '=', '+' and '/' leaves at most 43 characters. Upper-casing then folds the letters,
            // so the final token varies in length.
            var stringToken = Convert.ToBase64String(tokenBytes);
            // Remove all non-alphanumeric characters so we don't have to URL encode it or deal with any problems when passed it on command line
            var alphanumericToken = new string(stringToken.Where(char.IsLetterOrDigit).ToArray());
            return alphanumericToken.ToUpperInvariant();
        }

        public void UpdateAuthenticationToken(string authenticationToken)
        {
            AuthenticationTokenHashed = PasswordHasher.ForKubernetesMonitorAuthenticationToken.Hash(authenticationToken);
        }
    }

    public class GrpcClientEntityTypeConfiguration : IEntityTypeConfiguration<GrpcClient>
    {
        public void Configure(EntityTypeBuilder<GrpcClient> builder)
        {
            builder.HasKey(a => a.ClientId);
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
