/*
 * Message contract for listing certificate configurations system-wide. Skip and Take are optional
 * paging values that stay null when omitted; the pagination attributes apply to any values that
 * are given.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace Octopus.Core.Features.Configuration.Certificates.MessageContracts;

[MessageContract]
public class GetCertificateConfigurationsRequest : IRequest<GetCertificateConfigurationsRequest, GetCertificateConfigurationsResponse>, IOptionalPaginationRequest, ISystemScoped
{
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
