/*
 * Turns an upload request into either a clear or a set, based on the number of files. The work is
 * sent through the mediator as a `ClearInsightsReportLogoCommand` or a
 * `SetInsightsReportLogoCommand`, so this handler never touches storage itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports.Logo;

public class ModifyInsightsReportLogoCommandHandler : IHandleCommand<ModifyInsightsReportLogoCommand, ModifyInsightsReportLogoResponse>
{
    readonly IMediator mediator;

    public ModifyInsightsReportLogoCommandHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<ModifyInsightsReportLogoResponse> Handle(ModifyInsightsReportLogoCommand command, CancellationToken cancellationToken)
    {
        // The count drives the switch below. For example, 0 files clears the logo, 1 file sets it
        // from `Files[0]`, and 2 files throws before anything changes.
        var numberOfFiles = command.Files.Count;

        // clear
        switch (numberOfFiles)
        {
            case 0:
                var clearLogoCommand = new ClearInsightsReportLogoCommand(command.ReportId);
                await mediator.Do<ClearInsightsReportLogoCommand, ClearInsightsReportLogoResponse>(clearLogoCommand, cancellationToken);
                break;
            // set
            case 1:
                {
                    var setLogoCommand = new SetInsightsReportLogoCommand(command.ReportId, command.Files[0]);
                    await mediator.Do<SetInsightsReportLogoCommand, SetInsightsReportLogoResponse>(setLogoCommand, cancellationToken);
                    break;
                }
                // The exception is thrown before any command is dispatched, so a request with
                // several files leaves the report and its attachments unchanged.
                default:
                    throw new DomainException("Only one report logo may be applied.");
        }

        return new ModifyInsightsReportLogoResponse();
    }
}
