/*
 * Enumerates the owner kinds a variable set can be attached to, from projects and deployments to
 * tenants, plus None.
 */
namespace Octopus.Core.Model.Variables;

public enum VariableSetOwnerType
{
    Project,
    LibraryVariableSet,
    ProcTemplateProject,
    Deployment,
    RunbookRun,
    ProjectTemplate,
    Tenant,
    None
}
