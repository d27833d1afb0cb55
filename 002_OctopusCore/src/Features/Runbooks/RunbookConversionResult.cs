/*
 * Holds a runbook conversion's published and draft runbook lists, plus a task id.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Runbooks;

public record RunbookConversionResult(IReadOnlyList<Runbook> PublishedRunbooks, IReadOnlyList<Runbook> DraftRunbooks, string TaskId);
