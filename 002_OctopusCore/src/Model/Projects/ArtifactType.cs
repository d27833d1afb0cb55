namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Used in <see cref="ArtifactReferenceCollection"/> when creating a new release to support referencing different artifacts.
    /// The real implicit value system externally for "Package" artifact types, is <b>".."</b> as in <code>Packages[".."].version</code>.
    /// This was the original implicit value used for package artifacts after it was introduced, and so cannot be safely changed.
    /// New artifact types, like <see cref="GitResource"/> do not follow the same rules.
    /// <br />
    /// For the <b>internal</b> naming of the follow-on artifact system, this enum should exactly map to the value required when creating
    /// contributions to <see cref="Octopus.Core.Model.Variables.IContributeVariables.ContributeVariables"/>.
    /// </summary>
    public enum ArtifactType
    {
        /// <summary>
        /// Must remain the top item in the list for compatibility reasons.
        /// The release artifact system currently only supports <see cref="int"/> starting at zero in various places.
        /// In the context of the variables contributed for packages, that the implicit key defaults to <b>".."</b> as in <code>Packages[".."].version</code>.
        /// </summary>
        Package = 0,
        /// <summary>
        /// In the context of the variables contributed for git resources, the implicit key is the <see cref="CalvaDor.MessageContracts.Features.Resources.ResourceId"/> of the GitResource, for example <b>"Resources-42"</b>.
        /// As in <code>GitResources["Resources-42"].metadata.ref</code>.
        /// </summary>
        GitResource = 1,
    }
}
