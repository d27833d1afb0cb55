/*
 * Helpers on ProjectResource: one reports whether runbooks are kept in Git, and the other adds
 * library variable set ids to a project in place.
 */
using System;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public static class ProjectResourceExtensionMethods
{
    /// <summary>
    /// Returns <c>true</c> if the runbooks are stored in Git in this project.
    /// </summary>
    public static bool AreRunbooksStoredInGit(this ProjectResource project)
    {
        // False when persistence is not Git-based or the conversion state is null.
        return project.PersistenceSettings is GitPersistenceSettingsResource settings
            && settings.ConversionState?.RunbooksAreInGit == true;
    }

    /// <summary>
    /// Mutates the given project and returns it for chaining. Ids already present, or repeated in
    /// the arguments, are added only once. A null array throws, while an empty one leaves the
    /// project unchanged.
    /// </summary>
    public static ProjectResource IncludingLibraryVariableSets(this ProjectResource project, params LibraryVariableSetResource[] libraryVariableSets)
    {
        if (libraryVariableSets == null)
        {
            throw new ArgumentNullException(nameof(libraryVariableSets));
        }

        foreach (var libraryVariableSet in libraryVariableSets)
        {
            if (!project.IncludedLibraryVariableSetIds.Contains(libraryVariableSet.Id))
            {
                project.IncludedLibraryVariableSetIds.Add(libraryVariableSet.Id);
            }
        }

        return project;
    }
}
