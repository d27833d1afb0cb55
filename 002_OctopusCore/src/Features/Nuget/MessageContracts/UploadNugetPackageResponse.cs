/*
 * Response to a package upload. It carries the built-in feed resource for the processed package
 * and PackageAdded, the flag the package processor reported with the package.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Nuget.MessageContracts;

[MessageContract]
public class UploadNugetPackageResponse
{
    protected UploadNugetPackageResponse() { }

    public UploadNugetPackageResponse(PackageFromBuiltInFeedResource package, bool packageAdded)
    {
        Package = package;
        PackageAdded = packageAdded;
    }

    [Required]
    public PackageFromBuiltInFeedResource Package { get; set; }
    
    [Required]
    public bool PackageAdded { get; set; }
}
