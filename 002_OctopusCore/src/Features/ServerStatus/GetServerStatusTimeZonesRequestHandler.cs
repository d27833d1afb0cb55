using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using TimeZoneConverter;
using TimeZoneNames;

namespace Octopus.Core.Features.ServerStatus;

public class GetServerStatusTimeZonesRequestHandler : IHandleRequest<GetServerStatusTimeZonesRequest, GetServerStatusTimeZonesResponse>
{
    public async Task<GetServerStatusTimeZonesResponse> Handle(GetServerStatusTimeZonesRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
            
        var machineTimeZoneId = TimeZoneInfo.Local.Id;
        var localTimeZoneId = machineTimeZoneId;
        // If the IANA id cannot be converted, localTimeZoneId is left null and no zone is marked
        // as local.
        if (!OperatingSystem.IsWindows())
        {
            // System.TimeZoneInfo.Local.Id returns an IANA id on Linux and Mac.
            // We need to convert it to a Windows id for the code here to work even though it's Linux and Mac.
            TZConvert.TryIanaToWindows(TimeZoneInfo.Local.Id, out localTimeZoneId);
        }

        return new GetServerStatusTimeZonesResponse(TZConvert.KnownWindowsTimeZoneIds.Select(id => new ServerTimezoneResource
        {
            Id = id,
            Name = TZNames.GetDisplayNameForTimeZone(id, "en") ?? "Unknown",
            IsLocal = localTimeZoneId == id
        }).OrderBy(x => x.Name).ToList());
    }
}
