/*
 * Immutable project summary made of a typed id, a name and a logo string.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public record ProjectDetails(ProjectId Id, string Name, string Logo);
