/*
 * Maps each deployment action ID to its git source reference paths; a lookup for an unknown ID
 * returns an empty sequence instead of throwing.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

public class DeploymentActionGitSourceReferencePathCollection : Dictionary<DeploymentActionId, IEnumerable<string>>
{
    public IEnumerable<string> GetGitSourceReferencePaths(DeploymentActionId actionId)
    {
        return TryGetValue(actionId, out var paths) ? paths : [];
    }
}
