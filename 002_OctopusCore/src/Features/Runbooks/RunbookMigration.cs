/*
 * One runbook's database id, git id and name, passed to StartTask for migration.
 */
namespace Octopus.Core.Features.Runbooks;

public record RunbookMigration(string DatabaseId, string GitId, string RunbookName);
