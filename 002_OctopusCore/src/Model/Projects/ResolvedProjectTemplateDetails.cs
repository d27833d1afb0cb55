using System.Text.Json.Serialization;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Template version, optional upgrade constraint and whether the template is shared, as
    /// resolved for a project.
    /// </summary>
    [GenerateIDeepCloneable]
    public partial record ResolvedProjectTemplateDetails(
        ProjectTemplateVersionIdentifier Identifier,
        UpgradeConstraint? UpgradeConstraint,
        bool IsShared);
}
