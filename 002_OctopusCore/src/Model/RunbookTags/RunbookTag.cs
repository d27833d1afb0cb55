/*
 * Record mapped to the RunbookTag table, linking one runbook to one tag id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.RunbookTags;

[Table("RunbookTag")]
public record RunbookTag(RunbookIdentifier RunbookId, string TagId);
