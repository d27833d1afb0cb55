/*
 * Distinguishes variable sets identified by a database record from those identified through Git.
 */
namespace Octopus.Core.Model.Variables;

public enum VariableSetIdentifierType
{
    Database,
    Git
}
