/*
 * Registers RelatedDocumentLoader with Autofac as the IRelatedDocumentLoader implementation.
 */
using Autofac;

namespace Octopus.Core.Features.RelatedDocuments;

public class RelatedDocumentsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<RelatedDocumentLoader>().As<IRelatedDocumentLoader>();
    }
}
