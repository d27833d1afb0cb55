/*
 * Names the two kinds of owner a tenant variable set can belong to.
 */
namespace Octopus.Core.Model.Variables;

public enum TenantVariableSetOwnerType
{
    Project,
    LibraryVariableSet
}
