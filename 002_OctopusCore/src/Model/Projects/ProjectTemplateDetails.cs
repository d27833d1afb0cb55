using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects;

/// <summary>
/// Deep-clone support is generated; record equality compares both members.
/// </summary>
[GenerateIDeepCloneable]
public partial record ProjectTemplateDetails(ProjectTemplateVersionIdentifier Identifier, UpgradeConstraint UpgradeConstraint);
