/*
 * Describes an obsolete dynamic environment as a resource with a string id that belongs to a space
 * and has a slug, a name and an optional description.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.DynamicEnvironments.MessageContracts;

[Obsolete("The dynamic environments feature was never released to customers. This resource has been left in to ensure that existing events can be handled successfully.")]
public class DynamicEnvironmentResource : Resource<string>,
    INamedResource, IHaveSpaceResource, IHaveSlugResource
{
    /// <summary>
    /// The null-forgiving initialisers only silence nullable warnings; SpaceId, Slug and Name stay
    /// null until they are assigned.
    /// </summary>
    public SpaceId SpaceId { get; set; } = null!;
    public string Slug { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
}
