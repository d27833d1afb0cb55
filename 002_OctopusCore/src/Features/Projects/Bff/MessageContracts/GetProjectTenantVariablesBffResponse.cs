/*
 * Holds variable data for a set of tenants, grouped per tenant by project and by library variable
 * set. The outer response keeps an array of tenant entries. Each tenant entry keys project groups
 * by ProjectId and library groups by a plain string. Each group pairs its template parameters with
 * stored values and with per-key arrays of tenant values. Most collections start empty, so a new
 * entry has empty maps rather than null ones; the two `Links` properties on `Project` and
 * `Library` are the exceptions.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectTenantVariablesBffResponse
    {
        [Required] public TenantVariableResponse[] TenantVariableResources { get; set; }

        public GetProjectTenantVariablesBffResponse(TenantVariableResponse[] tenantVariables)
        {
            // Stores the caller's array reference without copying it, so later changes to that
            // array show through this response.
            TenantVariableResources = tenantVariables;
        }

        public class TenantVariableResponse
        {
            /// <summary>
            /// Starts as an empty string, so this required value is never null even when no token
            /// is assigned.
            /// </summary>
            [Required] public string ConcurrencyToken { get; set; } = string.Empty;
            /// <summary>
            /// The key is the typed ProjectId, while the `Project` it maps to stores its own id as
            /// a plain string.
            /// </summary>
            [Required] public Dictionary<ProjectId, Project> ProjectVariables { get; set; } = new();
            [Required] public Dictionary<string, Library> LibraryVariables { get; set; } = new();
            [Required] public LinkCollection Links { get; set; } = new();

            /// <summary>
            /// Sets only the tenant and space identity; the dictionaries and `Links` keep their
            /// empty initial values until the caller fills them.
            /// </summary>
            public TenantVariableResponse(TenantId tenantId, string tenantName, SpaceId spaceId)
            {
                TenantId = tenantId;
                TenantName = tenantName;
                SpaceId = spaceId;
            }

            [Required] public TenantId TenantId { get; set; }

            [Required] public string TenantName { get; set; }

            [Required] public SpaceId SpaceId { get; set; }

            /// <summary>
            /// One project's group: its templates, its environment-scoped values, and tenant values
            /// grouped under string keys.
            /// </summary>
            public class Project
            {
                [Required] public List<ActionTemplateParameterResource> Templates { get; set; } = new();

                [Required] public string ProjectId { get; set; }

                [Required] public string ProjectName { get; set; }

                /// <summary>
                /// A two-level map: first by environment id, then by a string key, to a value. For
                /// example, `Variables[env]["k"]` reads the value for key "k" in that environment.
                /// </summary>
                [Required]
                public Dictionary<DeploymentEnvironmentId, Dictionary<string, PropertyValueResource>> Variables { get; set; } = new();

                /// <summary>
                /// Each string key maps to an array, so one key can carry several tenant values,
                /// each with its own `ProjectVariableScope`.
                /// </summary>
                [Required]
                public Dictionary<string, TenantProjectVariableBff[]> TenantVariables { get; set; } = new();

                /// <summary>
                /// Unlike the other collections here, this has no initializer, so it stays null
                /// unless it is assigned after construction.
                /// </summary>
                [Required] public LinkCollection Links { get; set; }

                public Project(string projectId, string projectName)
                {
                    ProjectId = projectId;
                    ProjectName = projectName;
                }
            }

            /// <summary>
            /// Has the same shape as `Project`, except that `Variables` is a single-level map with
            /// no environment key.
            /// </summary>
            public class Library
            {
                [Required] public List<ActionTemplateParameterResource> Templates { get; set; } = new();

                [Required] public string LibraryVariableSetId { get; set; }

                [Required] public string LibraryVariableSetName { get; set; }

                /// <summary>
                /// Keyed by a string alone, with no environment level.
                /// </summary>
                [Required] public Dictionary<string, PropertyValueResource> Variables { get; set; } = new();

                [Required]
                public Dictionary<string, TenantCommonVariableBff[]> TenantVariables { get; set; } = new();

                /// <summary>
                /// Has no initializer, so it stays null unless it is assigned after construction.
                /// </summary>
                [Required] public LinkCollection Links { get; set; }

                public Library(string libraryVariableSetId, string libraryVariableSetName)
                {
                    LibraryVariableSetId = libraryVariableSetId;
                    LibraryVariableSetName = libraryVariableSetName;
                }
            }
        }

        /// <summary>
        /// Ties one value to its library variable set, its template id and a `CommonVariableScope`.
        /// </summary>
        public class TenantCommonVariableBff
        {
            public TenantCommonVariableBff(LibraryVariableSetId libraryVariableSetId, string templateId, PropertyValueResource value,
                                           CommonVariableScope scope)
            {
                LibraryVariableSetId = libraryVariableSetId;
                TemplateId = templateId;
                Value = value;
                Scope = scope;
            }

            [Required] public LibraryVariableSetId LibraryVariableSetId { get; set; }

            [Required] public string TemplateId { get; set; }

            [Required] public PropertyValueResource Value { get; set; }

            [Required] public CommonVariableScope Scope { get; set; }
        }

        /// <summary>
        /// The project-side counterpart of `TenantCommonVariableBff`: it ties a value to a project
        /// and a template id, with a `ProjectVariableScope`.
        /// </summary>
        public class TenantProjectVariableBff
        {
            public TenantProjectVariableBff(ProjectId projectId, string templateId, PropertyValueResource value,
                                            ProjectVariableScope scope)
            {
                ProjectId = projectId;
                TemplateId = templateId;
                Value = value;
                Scope = scope;
            }

            [Required] public ProjectId ProjectId { get; set; }

            [Required] public string TemplateId { get; set; }

            [Required] public PropertyValueResource Value { get; set; }

            [Required] public ProjectVariableScope Scope { get; set; }
        }
    }
}
