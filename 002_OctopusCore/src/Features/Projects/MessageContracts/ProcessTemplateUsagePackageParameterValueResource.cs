/*
 * Represents a process template parameter value that points at a package by package id and feed,
 * with an optional version. Its Type is fixed to Package both in the base constructor call and in
 * the get-only override.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProcessTemplateUsagePackageParameterValueResource : BaseProcessTemplateUsageParameterValueResource
    {
        protected ProcessTemplateUsagePackageParameterValueResource()
        {
        }
        
        public ProcessTemplateUsagePackageParameterValueResource(string name,
                                                                 string packageId,
                                                                 FeedIdOrName feed)
            : base(name, ProcessTemplateUsageParameterValueType.Package)
        {
            PackageId = packageId;
            Feed = feed;
        }
        
        [Required]
        public override ProcessTemplateUsageParameterValueType Type => ProcessTemplateUsageParameterValueType.Package;

        [Required]
        public string PackageId { get; set; } = null!; 
        
        [Required]
        public FeedIdOrName Feed { get; set; } = null!;
        
        /// <summary>
        /// Version is the only optional field. A null version is passed to the model unchanged by
        /// the conversion in ProcessTemplateUsageResource.
        /// </summary>
        [Optional]
        public string? Version { get; set; }
    }
}
