/*
 * Git credential owned by one space, stored in the Space schema's GitCredential table, where a
 * name must be unique within its space. The constructor sets SpaceId through ChangeSpaceId. Its
 * MemberNotNull attribute tells the compiler that SpaceId is set once that method returns, and the
 * same method can later move the credential to another space.
 */
namespace Octopus.Core.Model.GitCredentials.Spaces;

using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.Spaces;

[Table("GitCredential", Schema = "Space")]
[UniqueConstraint(
    "SpaceGitCredentialUniqueNamePerSpace",
    "A git credential with this name already exists. Please choose a different name.",
    nameof(Name), nameof(SpaceId))]
public class SpaceGitCredential : GitCredential, ICanChangeSpace, IMayHaveSpace
{
    public SpaceGitCredential(string id, SpaceId spaceId, string name, GitCredentialDetails details) : base(id, name, details)
    {
        ChangeSpaceId(spaceId);
    }

    public SpaceId SpaceId { get; private set; }

    [MemberNotNull(nameof(SpaceId))]
    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }
}
