/*
 * Guard methods that throw a DomainException when a project's persistence type does not match the
 * route. Git projects fail on routes without a Git ref, and database projects fail on routes with
 * one.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model.Projects;

public static class ProjectPersistenceExtensionMethods
{
    public static void ThrowNonVersionControlledRouteErrorIfInGit(this Project project)
    {
        if (project.PersistenceSettings is GitPersistenceSettings)
            throw new DomainException("Received a request for a version-controlled resource on a non-version control route. To access this resource, include a Git ref in the route.");
        
    }
    
    public static void ThrowVersionControlledRouteErrorIfInDatabase(this Project project)
    {
        // Only database settings throw here; Git settings pass.
        if (project.PersistenceSettings is DatabasePersistenceSettings)
            throw new DomainException("Received a request for a resource on a version-controlled route for a project that is not version controlled. To access this resource, use the route without a Git ref instead.");
        
    }
}
