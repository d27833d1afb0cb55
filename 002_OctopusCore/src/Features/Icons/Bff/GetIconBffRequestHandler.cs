/*
 * Renders an icon as an SVG stream for the front end. A null, empty or whitespace color falls back
 * to the default color, the id and color go to the icon loader, and the returned bytes are wrapped
 * in a MemoryStream labelled image/svg+xml.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.Bff.MessageContracts;
using Octopus.Core.Model.Icons;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons.Bff
{
    public class GetIconBffRequestHandler: IHandleRequest<GetIconBffRequest, GetIconBffResponse>
    {
        private readonly IIconLoader iconLoader;
        private const string DefaultColor = "#1A77CA";

        public GetIconBffRequestHandler(IIconLoader iconLoader)
        {
            this.iconLoader = iconLoader;
        }
        
        public async Task<GetIconBffResponse> Handle(GetIconBffRequest request, CancellationToken cancellationToken)
        {
            // Awaits a completed task only so the method is async; all loading below is
            // synchronous.
            await Task.CompletedTask;
            var color = string.IsNullOrWhiteSpace(request.Color) ? DefaultColor : request.Color;
            var icon = new Icon(request.Id, color);
            var stream = new MemoryStream(iconLoader.GetIconData(icon));
            
            return new GetIconBffResponse(stream, "image/svg+xml");
        }
    }
}
