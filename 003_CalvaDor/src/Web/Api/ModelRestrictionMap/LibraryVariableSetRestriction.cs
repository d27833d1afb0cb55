/*
 * Scopes LibraryVariableSet documents with its view, edit, create and delete permissions, in the
 * same order as the four positions used elsewhere in this map.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class LibraryVariableSetRestriction : DocumentRestrictions<LibraryVariableSet>
    {
        public LibraryVariableSetRestriction()
        {
            AddScopedRestriction(
                Permission.LibraryVariableSetView,
                Permission.LibraryVariableSetEdit,
                Permission.LibraryVariableSetCreate,
                Permission.LibraryVariableSetDelete);
        }
    }
}
