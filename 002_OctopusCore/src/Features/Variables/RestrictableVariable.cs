/*
 * Wraps a VariableDeclaration with an owner id and a space id. Id and Scope read through to the
 * declaration, OwnerId is fixed at construction, and SpaceId starts from the partition and can be
 * replaced later.
 */
using Octopus.Core.Model;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public class RestrictableVariable : ICanChangeSpace, IMayHaveSpace, Octopus.Data.Model.IId
{
    readonly VariableDeclaration variable;

    public RestrictableVariable(VariableDeclaration variable, string ownerId, ISpecificSpacePartition specificSpacePartition)
    {
        this.variable = variable;
        OwnerId = ownerId;
        // The space is copied once; the partition itself is not kept.
        SpaceId = specificSpacePartition.SpaceId;
    }

    public string Id => variable.Id;
    public string OwnerId { get; }
    public CalvaDor.MessageContracts.Features.Spaces.SpaceId SpaceId { get; set; }
    public ScopeSpecification Scope => variable.Scope;

    /// <summary>
    /// Same effect as assigning SpaceId directly.
    /// </summary>
    public void ChangeSpaceId(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId)
    {
        SpaceId = spaceId;
    }
}
