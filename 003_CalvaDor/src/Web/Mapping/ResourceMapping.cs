/*
 * Describes one model/resource type pair for ResourceMapper: its per-property mappings and flags,
 * the subtype pairs it also covers, and the enricher factories run after mapping. After a model is
 * copied to a resource, resource enrichers run in a lifetime scope for the resource's space,
 * switching space context when needed. After a resource is copied to a model, model enrichers run
 * in the scope they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// One property link; ResourceMapper reads these flags to decide, for each property and
    /// direction, whether to skip it, recurse into it or clean up string values.
    /// </summary>
    public class PropertyMapping
    {
        public IPropertyAccessor ModelProperty;
        public IPropertyAccessor ResourceProperty;

        public bool IsDetailed;
        public bool IsNotReadable;
        public bool IsWriteableOnCreate;
        public bool IsWriteable;
        public bool IsId;
        public bool CanWriteModel;
        public bool CanWriteResource;

        public bool IsTrimmed { get; set; }
        public bool IsToUpper { get; set; }
        public bool IsNormalized { get; set; }
        public bool AllowReuseExisting { get; set; }

        /// <summary>
        /// In the mapper this is used only to label mapping errors.
        /// </summary>
        public string Name;
    }

    /// <summary>
    /// ModelType and ResourceType come from the generic arguments, so the enricher casts below
    /// throw InvalidCastException if the mapper passes objects of other types.
    /// </summary>
    public class ResourceMapping<TModel, TResource> : IResourceMapping where TModel : class where TResource : class
    {
        /// <summary>
        /// Each factory is invoked on every mapping with the scope in effect at that moment.
        /// </summary>
        readonly IReadOnlyList<Func<ILifetimeScope, IResourceEnricher<TResource, TModel>>> resourceEnricherFactories;
        readonly IReadOnlyList<Func<ILifetimeScope, IModelEnricher<TResource, TModel>>> modelEnricherFactory;

        public ResourceMapping(IReadOnlyList<PropertyMapping> mappings, ISet<ResourceModelTypePair> includedSubTypes, IReadOnlyList<Func<ILifetimeScope, IResourceEnricher<TResource, TModel>>> resourceEnricherFactories, IReadOnlyList<Func<ILifetimeScope, IModelEnricher<TResource, TModel>>> modelEnricherFactory)
        {
            this.resourceEnricherFactories = resourceEnricherFactories;
            this.modelEnricherFactory = modelEnricherFactory;
            Mappings = mappings;
            IncludedSubTypes = includedSubTypes;
        }

        public Type ModelType => typeof(TModel);

        public Type ResourceType => typeof(TResource);

        public IReadOnlyList<PropertyMapping> Mappings { get; }

        public ISet<ResourceModelTypePair> IncludedSubTypes { get; }

        public void AfterMapToResource(object model, object resource, ILifetimeScope scope)
        {
            UsingLifetimeScopeForResource(resource, scope, resourceScope => AfterMapToResourceInternal(model, resource, resourceScope));
        }

        void UsingLifetimeScopeForResource(object resource, ILifetimeScope scope, Action<ILifetimeScope> scopeAction)
        {
            // A resource that does not implement IHaveSpaceResource gives a null space id.
            var resourceSpaceId = (resource as IHaveSpaceResource)?.SpaceId;
            var allPartitions = scope.Resolve<IAllSpacePartitions>().All().ToArray();
            // The current scope is used only when there is exactly one partition and Visit returns
            // false. For a space partition, that means its space id equals the resource's; for the
            // other partition kind, it means the resource has no space id. Otherwise enrichers run
            // inside the resource's space context.
            if (allPartitions.Length != 1 || allPartitions.Single().Visit(sp => sp.Space.Id.ToSpaceId() != resourceSpaceId, _ => resourceSpaceId != null))
            {
                // Blocks on the asynchronous switch with GetAwaiter().GetResult(), so enrichers
                // have finished before AfterMapToResource returns.
                scope.Resolve<ISpaceContextSwitcher>().PerformInSpaceContext<ILifetimeScope>(resourceSpaceId!, (s, _) => { scopeAction(s); return Task.CompletedTask; }, CancellationToken.None).GetAwaiter().GetResult();
                return;
            }

            scopeAction(scope);
        }

        void AfterMapToResourceInternal(object model, object resource, ILifetimeScope scope)
        {
            // Each enricher receives the model and the resource cast to this mapping's types.
            resourceEnricherFactories.ForEach(
                f => f(scope).EnrichResource((TModel)model, (TResource)resource));
        }

        public void AfterMapToModel(object model, object resource, ILifetimeScope scope)
        {
            // No space switching happens here; model enrichers run in the scope the mapper passes
            // in.
            modelEnricherFactory.ForEach(
                f => f(scope).EnrichModel((TModel)model, (TResource)resource));
        }
    }
}
