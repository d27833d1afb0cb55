/*
 * Runbook retention counted in days or items; Days is the zero value.
 */
namespace Octopus.Core.Model.Projects;

public enum RunbookRetentionUnit {
    Days,

    Items
}
