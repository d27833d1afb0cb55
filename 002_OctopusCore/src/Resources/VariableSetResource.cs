/*
 * Describes a versioned, space-scoped set of variables belonging to an owner id, together with the
 * values available for scoping. Four subclasses reuse it unchanged.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources;

public class VariableSetResource : Resource<string>, IHaveSpaceResource
{
    public VariableSetResource()
    {
        Variables = new List<VariableResource>();
    }

    public string OwnerId { get; set; }
    public int Version { get; set; }
    public IList<VariableResource> Variables { get; set; }
    /// <summary>
    /// ScopeValues is not initialized and stays null until it is assigned.
    /// </summary>
    public VariableScopeValues ScopeValues { get; set; }
    public SpaceId SpaceId { get; set; }
}

/// <summary>
/// This and the three classes after it add no members. They differ from the base only by type.
/// </summary>
public class ProjectVariablesResource : VariableSetResource
{
}

public class DeploymentVariablesResource : VariableSetResource
{
}

public class RunbookRunVariablesResource : VariableSetResource
{
}

public class LibraryVariablesResource : VariableSetResource
{
}
