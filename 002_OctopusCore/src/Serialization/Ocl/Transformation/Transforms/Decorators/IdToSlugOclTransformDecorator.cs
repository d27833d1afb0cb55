/*
 * Wraps another OCL transform so that tiny-type references in the model are written to OCL as
 * slugs and read back as IDs. On the way out, IDs in the model are replaced with slugs before the
 * inner transform serializes it. On the way in, the inner transform deserializes first and slugs
 * are swapped back to IDs afterwards. Both directions pass the document context's Id and the model
 * object itself to the converter, and no result from the converter is used.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms.Decorators;
public class IdToSlugOclTransformDecorator<T> : IOclTransform<T>
{
    private readonly IOclTransform<T> inner;
    private readonly ITinyTypeConverter tinyTypeConverter;

    public IdToSlugOclTransformDecorator(IOclTransform<T> inner, ITinyTypeConverter tinyTypeConverter)
    {
        this.inner = inner;
        this.tinyTypeConverter = tinyTypeConverter;
    }

    public async Task<string> TransformToOcl(T model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        // Must run before the inner call, because the inner transform serializes whatever
        // references the model holds at that moment; the caller's own model object is the one
        // passed to the converter.
        await ConvertIdsToSlugs(model, context, cancellationToken);

        return await inner.TransformToOcl(model, context, fileInfo, cancellationToken);
    }

    public async Task<T> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        // Slug-to-ID conversion can only happen once the inner transform has produced a model
        // object to convert.
        var model = await inner.TransformFromOcl(ocl, context, gitRef, fileInfo, cancellationToken);

        await ConvertSlugsToIds(model, context, cancellationToken);

        return model;
    }

    async Task ConvertSlugsToIds(T model, GitDocumentContext context, CancellationToken cancellationToken)
    {
        await tinyTypeConverter.Convert(context.Id, model, TinyTypeConversionStrategy.SlugToId, cancellationToken);
    }

    async Task ConvertIdsToSlugs(T model, GitDocumentContext context, CancellationToken cancellationToken)
    {
        await tinyTypeConverter.Convert(context.Id, model, TinyTypeConversionStrategy.IdToSlug, cancellationToken);
    }
}
