/*
 * Project id and name, where the id is a plain string rather than a ProjectId.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public record ProjectIdAndName(string ProjectId, string ProjectName);
