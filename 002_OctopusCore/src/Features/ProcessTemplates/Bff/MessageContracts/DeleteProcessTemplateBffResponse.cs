/*
 * Empty response returned when a process template delete command completes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class DeleteProcessTemplateBffResponse : IResponse { }
