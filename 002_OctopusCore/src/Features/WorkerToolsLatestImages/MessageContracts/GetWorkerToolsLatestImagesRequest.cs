/*
 * An empty, system-scoped request, marked experimental, that asks for the latest worker-tools
 * image for each OS.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.WorkerToolsLatestImages.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetWorkerToolsLatestImagesRequest : IRequest<GetWorkerToolsLatestImagesRequest, GetWorkerToolsLatestImagesResponse>, ISystemScoped
{
}
