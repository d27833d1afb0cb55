/*
 * Source of a variable set identifier; Database 0 and Git 1 are pinned explicitly.
 */
namespace Octopus.Core.Model.ProjectTemplates
{
    public enum ProjectTemplateVariableSetIdentifierType
    {
        Database = 0,
        Git = 1
    }
}
