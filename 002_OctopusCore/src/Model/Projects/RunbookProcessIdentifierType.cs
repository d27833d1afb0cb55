/*
 * Source of a runbook process identifier, database or Git, numbered from zero.
 */
namespace Octopus.Core.Model.Projects;

public enum RunbookProcessIdentifierType
{
    Database,
    Git
}
