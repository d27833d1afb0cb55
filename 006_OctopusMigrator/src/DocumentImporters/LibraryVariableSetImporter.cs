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
            // Remap, not RemapOptional, so the variable set must already be in the map.
            libraryVariableSet.VariableSetId = context.IdentityMap.Remap(libraryVariableSet.VariableSetId);
            return libraryVariableSet;
        }
    }
}
