using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// An action template is persisted and cloneable, may belong to a space, and may come from a
    /// step package.
    /// </summary>
    public interface IActionTemplate : IHaveLogo, IId, ICanBePersisted, IHaveAttachments, IDocument, INamed, ICanChangeSpace, IMayHaveSpace, IImmutableId, IMayBeFromAStepPackage, IDeepCloneable<IActionTemplate>
    {
        string Description { get; }
        /// <summary>
        /// Version counts template revisions; this interface only reads it.
        /// </summary>
        int Version { get; }
        string ActionType { get; }
        /// <summary>
        /// Together with IsBasedOnCommunityTemplate, this links the template to a community
        /// template.
        /// </summary>
        string CommunityActionTemplateId { get; }
        PropertiesDictionary Properties { get; }
        PackageReferenceCollection Packages { get; }
        ReadOnlyGitDependencyCollection GitDependencies { get; }
        /// <summary>
        /// The list of <see cref="ActionTemplateParameter"/> used by this action template.
        /// This directly overrides the parameters inherited from a community template if IsBasedOnCommunityTemplate is true.
        /// </summary>
        IReadOnlyList<ActionTemplateParameter> Parameters { get; }
        /// <summary>
        /// When this returns true, Parameters overrides the inherited community parameters.
        /// </summary>
        bool IsBasedOnCommunityTemplate();
    }
}
