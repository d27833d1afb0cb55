/*
 * Pairs a runbook with its process in one immutable record.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Runbooks;

public record RunbookWithProcess(
    Runbook Runbook,
    RunbookProcess Process
);
