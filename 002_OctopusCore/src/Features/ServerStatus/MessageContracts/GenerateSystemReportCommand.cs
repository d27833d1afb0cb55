/*
 * Declares a system-scoped command without inputs that asks for a system report.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GenerateSystemReportCommand : ICommand<GenerateSystemReportCommand, GenerateSystemReportResponse>, ISystemScoped
{
}
