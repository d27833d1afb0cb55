/*
 * Entity Framework Core mapping for the UserSession entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.UserSessions
{
    public class UserSessionEntityTypeConfiguration : IEntityTypeConfiguration<UserSession>
    {
        public void Configure(EntityTypeBuilder<UserSession> builder)
        {
            // IsRowVersion makes DataVersion store-generated, and the IsConcurrencyToken(false)
            // after it turns off the concurrency check that a row version would otherwise add.
            builder
                .Property(x => x.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);
            // One-to-many link to PKCE code verifiers, with no navigation property on either side.
            builder.HasMany<Model.Security.Pkce.PkceCodeVerifier>().WithOne();
        }
    }
}
