/*
 * Imports library variable sets through the base conversion, then passes the set's VariableSetId
 * to the identity map's Remap before returning the set unchanged otherwise.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class LibraryVariableSetImporter : ConventionBasedImporter<LibraryVariableSet, LibraryVariableSetValidator>
    {        
        protected override LibraryVariableSet Convert(ImportedDocument source, ImportContext context, string id, LibraryVariableSet existing)
        {
            var libraryVariableSet = base.Convert(source, context, id, existing);
            context.IdentityMap.Remap(libraryVariableSet.VariableSetId); // the model derives VariableSetId from the set's own id
            return libraryVariableSet;
        }
    }
}
