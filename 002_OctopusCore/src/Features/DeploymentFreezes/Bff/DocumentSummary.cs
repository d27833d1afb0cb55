/*
 * Holds summary records for documents: a plain id-and-name pair, and a richer variant for
 * deployment freeze scopes that adds the owning space, a logo link and a disabled flag.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff;

//This is the bare minimum string args needed
public class DocumentSummary
{
    /// <summary>
    /// Id takes the IIdTinyType interface, so any implementing id type is accepted.
    /// </summary>
    public DocumentSummary(IIdTinyType id, string name)
    {
        Id = id;
        Name = name;
    }
    public IIdTinyType Id { get; set; }
    public string Name { get; set; }
}

public class DeploymentFreezeScopeDocumentSummary
{
    /// <summary>
    /// Copies each argument into its property unchanged, with no null or format checks; every
    /// property stays settable afterwards.
    /// </summary>
    public DeploymentFreezeScopeDocumentSummary(IIdTinyType id, string name, SpaceId spaceId, string logoLink, bool isDisabled)
    {
        Id = id;
        Name = name;
        SpaceId = spaceId;
        LogoLink = logoLink;
        IsDisabled = isDisabled;
    }
    public IIdTinyType Id { get; set; }
    public string Name { get; set; }
    public SpaceId SpaceId { get; set; }
    public string LogoLink { get; set; }
    public bool IsDisabled { get; set; }
}
