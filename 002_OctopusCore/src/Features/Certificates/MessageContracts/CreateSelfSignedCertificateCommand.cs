/*
 * Declares the command to create a self-signed certificate, which inherits every
 * CertificateResource property and adds an optional curve name, and its response carrying the
 * resulting resource. The null! initialiser on Resource only satisfies nullable checks before it
 * is assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class CreateSelfSignedCertificateCommand : CertificateResource, ICommand<CreateSelfSignedCertificateCommand, CreateSelfSignedCertificateResponse>
{
    [Optional] public string? SelfSignedCertificateCurve { get; set; }
}

[MessageContract]
public class CreateSelfSignedCertificateResponse
{
    public CreateSelfSignedCertificateResponse(CertificateResource resource) => Resource = resource;
    protected CreateSelfSignedCertificateResponse() { }
    [Required] public CertificateResource Resource { get; set; } = null!;
}
