/*
 * Strongly typed library variable set id, built with the 'LibraryVariableSets-' prefix passed to
 * its base.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Variables;

public class LibraryVariableSetId : PrefixedNumericStringTinyType, IIdTinyType
{
    public LibraryVariableSetId(string value) : base(value, "LibraryVariableSets-")
    {
    }
}
