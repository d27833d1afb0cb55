/*
 * Translates a tenant variables edit from its message-contract shape into a TenantVariableResource
 * and hands it to the tenant variable synchronizer, whose result becomes the response. Null tenant
 * names and concurrency tokens become empty strings. Project and library entries are rebuilt one
 * by one into fresh dictionaries, and this class does no validation or persistence of its own.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants
{
    public class ModifyVariablesByTenantIdCommandHandler : IHandleCommand<ModifyVariablesByTenantIdCommand, ModifyVariablesByTenantIdResponse>
    {
        private readonly ITenantVariableSynchronizer tenantVariableSynchronizer;

        public ModifyVariablesByTenantIdCommandHandler(ITenantVariableSynchronizer tenantVariableSynchronizer)
        {
            this.tenantVariableSynchronizer = tenantVariableSynchronizer;
        }

        public async Task<ModifyVariablesByTenantIdResponse> Handle(ModifyVariablesByTenantIdCommand command, CancellationToken cancellationToken)
        {
            return new ModifyVariablesByTenantIdResponse(
                await tenantVariableSynchronizer.SyncVariables(MapToTenantVariableResource(command), cancellationToken));
        }

        static TenantVariableResource MapToTenantVariableResource(ModifyVariablesByTenantIdCommand command)
        {
            return new TenantVariableResource
            {
                TenantId = command.Id,
                TenantName = command.TenantName ?? string.Empty,
                ConcurrencyToken = command.ConcurrencyToken ?? string.Empty,
                SpaceId = command.SpaceId,

                ProjectVariables = MapToResourceProjectVariables(command),
                LibraryVariables = MapToResourceLibraryVariables(command)
            };
        }

        /// <summary>
        /// Keys each entry by the key it had in the command, while the resource is built from the
        /// ProjectId inside the entry value; the two are never compared here.
        /// </summary>
        static System.Collections.Generic.Dictionary<ProjectId, TenantVariableResource.Project> MapToResourceProjectVariables(ModifyVariablesByTenantIdCommand command)
        {
            var projectVariables = new System.Collections.Generic.Dictionary<ProjectId, TenantVariableResource.Project>();
            foreach (var (projectId, project) in command.ProjectVariables)
            {
                var resourceProject = new TenantVariableResource.Project(project.ProjectId.Value)
                {
                    ProjectName = project.ProjectName ?? string.Empty,
                    Links = new LinkCollection()
                };
                // Links starts as an empty collection and is then filled from the command, with
                // null treated as no links.
                resourceProject.Links.ReplaceAll(project.Links ?? new LinkCollection());
                // Templates and variables go through ReplaceAll on the resource's own collections
                // instead of being assigned.
                resourceProject.Templates.ReplaceAll(project.Templates);
                resourceProject.Variables.ReplaceAll(project.Variables);

                projectVariables[projectId] = resourceProject;
            }

            return projectVariables;
        }

        /// <summary>
        /// Same mapping for library variable sets, keyed by the string value of the set id; unlike
        /// projects, the command's links are not carried over, so each library keeps an empty link
        /// collection.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, TenantVariableResource.Library> MapToResourceLibraryVariables(ModifyVariablesByTenantIdCommand command)
        {
            var projectVariables = new System.Collections.Generic.Dictionary<string, TenantVariableResource.Library>();
            foreach (var (libraryVariableSetId, library) in command.LibraryVariables)
            {
                var resourceLibrary = new TenantVariableResource.Library(library.LibraryVariableSetId.Value)
                {
                    LibraryVariableSetName = library.LibraryVariableSetName ?? string.Empty,
                    Links = new LinkCollection()
                };
                resourceLibrary.Templates.ReplaceAll(library.Templates);
                resourceLibrary.Variables.ReplaceAll(library.Variables);

                projectVariables[libraryVariableSetId.Value] = resourceLibrary;
            }

            return projectVariables;
        }
    }
}
