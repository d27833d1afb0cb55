/*
 * Record of one deployment reaching a final state, with its deployment, outcome, time and space.
 * It is built by the completion handler and stored through a document store. Entity Framework is
 * set to generate its SequenceNumber.
 */
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using NodaTime;

namespace Octopus.Core.Model.Projects.DeploymentCompletions;

[SkipAutomaticAuditing]
public class DeploymentCompletion : IMayHaveSpace, ICanChangeSpace, INamed, IId
{
    public DeploymentCompletion(
        string id,
        DeploymentId deploymentId,
        DeploymentCompletionState state,
        Instant completedTime,
        SpaceId spaceId)
    {
        this.Id = id;
        DeploymentId = deploymentId;
        State = state;
        CompletedTime = completedTime;
        SpaceId = spaceId;
    }

    public string Id { get; }

    /// <summary>
    /// The constructor does not set this value. The EF configuration marks it as generated on add
    /// or update, so it comes from the database.
    /// </summary>
    public long SequenceNumber { get; private init; }

    /// <summary>
    /// The Id doubles as the name to satisfy INamed.
    /// </summary>
    public string Name => Id;

    public DeploymentId DeploymentId { get; }

    public DeploymentCompletionState State { get; }

    public Instant CompletedTime { get; }


    public SpaceId? SpaceId { get; private set; }

    /// <summary>
    /// This is the only way to move a record to another space after it is constructed.
    /// </summary>
    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }
}
