/*
 * Serves a project template's icon as an SVG stream. When the feature toggle is off it answers not
 * found. Otherwise it resolves the requested git ref against a fixed platform hub connection,
 * reads the template by slug with elevated permissions and returns its icon bytes. Any exception
 * in that lookup is logged as a warning and swallowed, and a template without an icon skips ahead
 * the same way. Both cases fall through to the built-in project template logo, and only when that
 * also fails does the handler throw not found.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.Permissions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Security;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Specials = Octopus.Variables.Special.SpecialVariables;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetProjectTemplateIconRequestHandler : IHandleRequest<GetProjectTemplateIconRequest, GetProjectTemplateIconResponse>
{
    private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    private readonly IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    private readonly IGitRefResolver gitRefResolver;
    private readonly IIconLoader iconLoader;
    private readonly IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider;
    private readonly ILogger logger;

    public GetProjectTemplateIconRequestHandler(
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        IIconLoader iconLoader,
        IBuiltInActionTemplateLogoProvider builtInActionTemplateLogoProvider,
        IGitRefResolver gitRefResolver,
        ILogger logger)
    {
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.iconLoader = iconLoader;
        this.builtInActionTemplateLogoProvider = builtInActionTemplateLogoProvider;
        this.logger = logger;
    }

    public async Task<GetProjectTemplateIconResponse> Handle(GetProjectTemplateIconRequest request, CancellationToken cancellationToken)
    {
        // A disabled feature throws straight away, so in that case the built-in logo fallback
        // below is never tried.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException();

        //Project template consumers don't require PlatformHubView permissions
        try
        {
            // The connection id comes from a fixed string rather than from the request, so every
            // request resolves its git ref against the same connection.
            var platformHubConnectionId = PlatformHubConnectionIdExtensionMethods.ToPlatformHubConnectionId("platformhubconnection");
            // The identifier pairs the resolved ref with the request's slug. A ref that fails to
            // resolve throws here and lands in the catch below.
            var id = new ProjectTemplateIdentifier(await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken), request.Slug);
            // The read runs as a user with all permissions, so a caller lacking platform hub view
            // rights can still fetch the icon.
            var projectTemplate = await projectTemplateDocumentStore
                .AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
                .GetAsync(id, cancellationToken);
            // A template with no icon leaves the try block without an exception and reaches the
            // built-in logo, just like a failed lookup.
            if (projectTemplate.Icon != null)
                return new GetProjectTemplateIconResponse(new MemoryStream(iconLoader.GetIconData(projectTemplate.Icon)), "image/svg+xml");
        }
        catch (Exception e)
        {
            // Every exception from the resolver, store or icon loader is reduced to this warning,
            // and the handler goes on to the fallback.
            logger.Warning(e, "Unable to load project template");
        }

        //No gitref available for built-ins
        if (await builtInActionTemplateLogoProvider.GetLogo(Specials.Action.ProjectTemplate.LogoTypeName, cancellationToken) is ISuccessResult<Stream> builtinActionTemplateLogo)
            return new GetProjectTemplateIconResponse(builtinActionTemplateLogo.Value, "image/svg+xml");

        // Reached only when the built-in logo provider returns something other than a success
        // result.
        throw new EntityNotFoundException("Couldn't load project template icon.");
    }
}
