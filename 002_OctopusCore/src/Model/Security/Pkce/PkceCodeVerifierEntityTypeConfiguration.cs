/*
 * EF Core mapping for PKCE code verifiers. Id is the key, and the user id, session id and server
 * are required with a 50-character limit. The verifier allows up to 255 characters, DataVersion is
 * a row version, and LastModified is required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Security.Pkce
{
    public class PkceCodeVerifierEntityTypeConfiguration : IEntityTypeConfiguration<PkceCodeVerifier>
    {
        public void Configure(EntityTypeBuilder<PkceCodeVerifier> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.UserId).IsRequired().HasMaxLength(50);
            builder.Property(x => x.UserSessionId).IsRequired().HasMaxLength(50);
            builder.Property(x => x.CodeVerifier).IsRequired().HasMaxLength(255);
            builder.Property(x => x.AuthorizationServer).IsRequired().HasMaxLength(50);
            builder.Property(x => x.DataVersion).IsRowVersion();
            builder.Property(x => x.LastModified).IsRequired();
        }
    }
}
