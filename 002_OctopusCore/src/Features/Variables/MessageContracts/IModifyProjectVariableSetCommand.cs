/*
 * Command contract carrying variables for a project's variable set, with scope values and a change
 * description.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    public interface IModifyProjectVariableSetCommand
    {
        SpaceId SpaceId { get; set; }
        ProjectId ProjectId { get; set; }
        IList<VariableResource> Variables { get; set; }
        VariableScopeValues ScopeValues { get; set; }
        string ChangeDescription { get; set; }
        /// <summary>
        /// Nullable, so a command may leave the version unset.
        /// </summary>
        int? Version { get; set; }
    }
}
