/*
 * Command that sets a tenant's variables in one space through two maps: one keyed by project ID
 * and one keyed by library variable set ID. Project entries hold values grouped by environment and
 * then by a string key. Library entries hold values by string key alone. Each entry also carries
 * its templates and an optional name and links. Both maps start empty. The ICommand type arguments
 * pair it with ModifyVariablesByTenantIdResponse.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyVariablesByTenantIdCommand :
        ICommand<ModifyVariablesByTenantIdCommand, ModifyVariablesByTenantIdResponse>,
        ISpaceScoped
    {
        protected ModifyVariablesByTenantIdCommand()
        {
        }

        public ModifyVariablesByTenantIdCommand(TenantId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId Id { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Optional]
        public string? TenantName { get; set; }

        /// <summary>
        /// Keyed by project ID; nothing here checks that the key matches the entry's own ProjectId.
        /// </summary>
        [Optional]
        public IDictionary<ProjectId, ModifyVariablesByTenantIdCommandProject> ProjectVariables { get; set; } =
            new Dictionary<ProjectId, ModifyVariablesByTenantIdCommandProject>();

        [Optional]
        public IDictionary<LibraryVariableSetId, ModifyVariablesByTenantIdCommandLibrary> LibraryVariables { get; set; } =
            new Dictionary<LibraryVariableSetId, ModifyVariablesByTenantIdCommandLibrary>();

        [Optional]
        public string? ConcurrencyToken { get; set; }
    }

    /// <summary>
    /// One library variable set's part of the command: the set's templates and a flat map from
    /// string key to value, with no environment level.
    /// </summary>
    public class ModifyVariablesByTenantIdCommandLibrary
    {
        public ModifyVariablesByTenantIdCommandLibrary(LibraryVariableSetId libraryVariableSetId)
        {
            LibraryVariableSetId = libraryVariableSetId;
        }

        [Required]
        public LibraryVariableSetId LibraryVariableSetId { get; set; }

        [Optional]
        public string? LibraryVariableSetName { get; set; }

        [Optional]
        public LinkCollection? Links { get; set; }

        [Optional]
        public List<ActionTemplateParameterResource> Templates { get; set; } = new List<ActionTemplateParameterResource>();

        /// <summary>
        /// Example: an entry with key "T1" makes Variables["T1"] that key's value; a key that is
        /// absent has no entry here.
        /// </summary>
        [Optional]
        public Dictionary<string, PropertyValueResource> Variables { get; set; } = new Dictionary<string, PropertyValueResource>();
    }

    /// <summary>
    /// One project's part of the command; unlike the library form, its values are grouped first by
    /// environment ID, then by string key.
    /// </summary>
    public class ModifyVariablesByTenantIdCommandProject
    {
        public ModifyVariablesByTenantIdCommandProject(ProjectId projectId)
        {
            ProjectId = projectId;
        }

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        [Optional]
        public string? ProjectName { get; set; }

        [Optional]
        public LinkCollection? Links { get; set; }

        [Optional]
        public List<ActionTemplateParameterResource> Templates { get; set; } = new List<ActionTemplateParameterResource>();

        /// <summary>
        /// Two levels, for example Variables[env]["T1"] is the value for key T1 in environment env.
        /// </summary>
        [Optional]
        public Dictionary<DeploymentEnvironmentId, Dictionary<string, PropertyValueResource>> Variables { get; set; } =
            new Dictionary<DeploymentEnvironmentId, Dictionary<string, PropertyValueResource>>();
    }
}
