/*
 * Serves a process template's icon as an SVG stream. If the toggle is off, it reports not found.
 * Otherwise it loads the template with all permissions and, when an icon is present, returns that
 * icon's data. Any failure during that load is logged and swallowed. Without a custom icon, it
 * falls back to the built-in logo for the process template action type, and it reports not found
 * only if that fails too.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateIconBffRequestHandler : IHandleRequest<GetProcessTemplateIconBffRequest, GetProcessTemplateIconBffResponse>
{
    readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    readonly IReadOnlyDocumentStore<Model.ProcessTemplates.ProcessTemplate, Model.ProcessTemplates.ProcessTemplateIdentifier> processTemplateDocumentStore;
    readonly IIconLoader iconLoader;
    readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;
    readonly ILogger logger;

    public GetProcessTemplateIconBffRequestHandler(
        BlueprintsFeatureToggle blueprintsFeatureToggle,
        IReadOnlyDocumentStore<Model.ProcessTemplates.ProcessTemplate, Model.ProcessTemplates.ProcessTemplateIdentifier> processTemplateDocumentStore,
        IIconLoader iconLoader,
        IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider,
        ILogger logger
    )
    {
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.iconLoader = iconLoader;
        this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
        this.logger = logger;
    }

    public async Task<GetProcessTemplateIconBffResponse> Handle(GetProcessTemplateIconBffRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle surfaces as not found rather than as a separate error.
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException();

        try
        {
            // Runs with all permissions because, per the reason string, process template consumers
            // lack PlatformHubView.
            var result = await processTemplateDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView").GetAsync(request.Id, cancellationToken);
            // A template with no icon skips ahead to the built-in logo.
            if (result.Icon != null)
                return new GetProcessTemplateIconBffResponse(new MemoryStream(iconLoader.GetIconData(result.Icon)), "image/svg+xml");
        }
        catch (Exception e)
        {
            // Logging and continuing lets a failed load fall back to the built-in logo instead of
            // failing the request.
            logger.Warning(e, "Unable to load process template");
        }

        // Only a success result supplies a stream. Any other result falls through to the not-found
        // exception.
        if (await builtInActionTemplateLogoProvider.GetLogo(SpecialVariables.Action.ProcessTemplate.ActionTypeName, cancellationToken) is Octopus.Data.ISuccessResult<Stream> builtInIcon)
            return new GetProcessTemplateIconBffResponse(builtInIcon.Value, "image/svg+xml");

        throw new EntityNotFoundException("Couldn't load process template icon.");
    }
}
