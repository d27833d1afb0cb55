/*
 * Defines a GitHub App connection that belongs to a space, stored in the Space.GitHubAppConnection
 * table. A unique constraint on SpaceId and InstallationId allows one connection per installation
 * in each space. The Entity Framework configuration keeps DataVersion as a database row version
 * but does not check it on update.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.GitHub.Spaces;

[Table("GitHubAppConnection", Schema = "Space")]
[UniqueConstraint("SpaceGitHubAppConnectionUniquePerInstallationPerSpace", "A GitHub App connection already exists for this installation.", nameof(SpaceId), nameof(InstallationId))]
public class SpaceGitHubAppConnection : GitHubAppConnection, IMayHaveSpace
{
    public SpaceGitHubAppConnection(
        GitHubAppConnectionId id,
        SpaceId spaceId,
        GitHubAppExternalConnectionId externalConnectionId,
        GitHubAppInstallationId installationId)
        : base(id, externalConnectionId, installationId)
    {
        // SpaceId has a private setter, so a connection stays in the space it was created in.
        SpaceId = spaceId;
    }

    public SpaceId SpaceId { get; private set; }
}

public class SpaceGitHubAppConnectionEntityTypeConfiguration : IEntityTypeConfiguration<SpaceGitHubAppConnection>
{
    public void Configure(EntityTypeBuilder<SpaceGitHubAppConnection> builder)
    {
        // IsRowVersion would make DataVersion a concurrency token; IsConcurrencyToken(false) turns
        // that off, so concurrent updates to a connection do not raise a concurrency conflict.
        builder.Property(x => x.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }
}
