/*
 * Throws a DomainException if any of the given library variable set IDs belongs to a script
 * module, since script modules can't be included in a project that uses a project template. The
 * query runs with all permissions, so sets the caller can't view are still checked.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using System.Collections.Generic;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public static class LibraryVariableSetDocumentStoreExtensionMethods
    {
        public static async Task AssertNoScriptModulesIncluded(this IReadOnlyDocumentStore<LibraryVariableSet, string> store, IEnumerable<string> libraryVariableSetIds, CancellationToken cancellationToken)
        {
            var ids = libraryVariableSetIds.ToList();

            var specificProjects = (await store.AsUserWithAllPermissions("The library variable sets to be included with a templated project can't be script modules.")
                .Query()
                .Where(lvs => ids.Contains(lvs.Id) && lvs.ContentType == Octopus.Core.Resources.VariableSetContentType.ScriptModule)
                .ToListAsync(cancellationToken));

            // Any match, even one, fails the whole call; IDs that match no set are ignored.
            if (specificProjects.Any())
            {
                throw new DomainException("Script modules cannot be included in projects that use a project template.");
            }
        }
    }
}
