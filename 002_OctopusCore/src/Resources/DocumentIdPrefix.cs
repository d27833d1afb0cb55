/*
 * Holds lowercase id prefix strings for environment, project, project group and tenant documents.
 */
namespace Octopus.Core.Resources
{
    public static class DocumentIdPrefix
    {
        public const string Environments = "environments";
        public const string Projects = "projects";
        public const string ProjectGroups = "projectgroups";
        public const string Tenants = "tenants";
    }
}
