/*
 * Carries the latest worker-tools image references, keyed by OS name, that the latest-images
 * handler returns.
 */
using System.Collections;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.WorkerToolsLatestImages.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetWorkerToolsLatestImagesResponse
{
    protected GetWorkerToolsLatestImagesResponse()
    {
    }

    public GetWorkerToolsLatestImagesResponse(IDictionary<string, string> latestImages)
    {
        // ReadOnlyDictionary is a view over the passed dictionary, not a copy, so later changes to
        // that dictionary show through.
        LatestImages = new ReadOnlyDictionary<string, string>(latestImages);
    }
    
    [Required]
    public IReadOnlyDictionary<string, string> LatestImages { get; set; }
}
