/*
 * A transform between one TModel and OCL text. It mirrors IOclHandler's signatures but is typed to
 * a single model rather than generic per call.
 */
using Octopus.Core.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation;

public interface IOclTransform<TModel>
{
    Task<string> TransformToOcl(TModel model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken);
    Task<TModel> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken);
}
