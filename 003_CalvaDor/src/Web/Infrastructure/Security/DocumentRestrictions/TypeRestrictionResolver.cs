/*
 * Hands out permission restrictions for document types, resolving them from the Autofac lifetime
 * scope and caching each one per resolver instance. The one-argument Resolve returns the
 * CompositeRestriction for the requested type itself. The two-argument Resolve serves a concrete
 * document type that is requested through a base type. It resolves the composite restriction for
 * the concrete type and wraps it in TypeAdapterRestriction, which casts each model down before
 * delegating. Both caches are keyed on types, so repeat calls return the same object.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class TypeRestrictionResolver : ITypeRestrictionResolver
    {
        /// <summary>
        /// Presents a restriction written for TConcreteDocument as one for its base type TDocument.
        /// Type-level checks pass straight through. Model-level calls downcast with as, so a model
        /// that is not a TConcreteDocument reaches the inner restriction as null.
        /// </summary>
        class TypeAdapterRestriction<TConcreteDocument, TDocument> : IRestriction<TDocument> where TConcreteDocument : class where TDocument : class
        {
            private readonly IRestriction<TConcreteDocument> innerRestriction;

            public TypeAdapterRestriction(IRestriction<TConcreteDocument> innerRestriction)
            {
                this.innerRestriction = innerRestriction;
            }

            public RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
            {
                return innerRestriction.CanViewDocumentType(principal);
            }

            public RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
            {
                return innerRestriction.CanDeleteDocumentType(principal);
            }

            /// <summary>
            /// Wraps the inner restriction's filter, when it has one, in the adapter below so that
            /// code typed on TDocument can apply it.
            /// </summary>
            public Maybe<IRestrictionFilter<TDocument>> CanViewFilters => innerRestriction.CanViewFilters.Select<IRestrictionFilter<TConcreteDocument>, IRestrictionFilter<TDocument>>(r => new TypeAdapterRestrictionFilter(r));

            public void CaptureUnmodifiedData(TDocument model)
            {
                innerRestriction.CaptureUnmodifiedData(model as TConcreteDocument);
            }

            public RestrictionResult CanDelete(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return innerRestriction.CanDelete(model as TConcreteDocument, principal, queryExecutor);
            }

            public RestrictionResult CanUpdate(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return innerRestriction.CanUpdate(model as TConcreteDocument, principal, queryExecutor);
            }

            public RestrictionResult CanCreate(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return innerRestriction.CanCreate(model as TConcreteDocument, principal, queryExecutor);
            }

            /// <summary>
            /// Adapts a filter the same way. The SQL condition depends only on the principal and
            /// passes through unchanged, while ShouldInclude downcasts the model.
            /// </summary>
            class TypeAdapterRestrictionFilter : IRestrictionFilter<TDocument>
            {
                readonly IRestrictionFilter<TConcreteDocument> innerRestrictionFilter;

                public TypeAdapterRestrictionFilter(IRestrictionFilter<TConcreteDocument> innerRestrictionFilter)
                {
                    this.innerRestrictionFilter = innerRestrictionFilter;
                }

                public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
                {
                    return innerRestrictionFilter.CreateSqlFilterConditionFor(principal);
                }

                public RestrictionResult ShouldInclude(TDocument model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                {
                    return innerRestrictionFilter.ShouldInclude(model as TConcreteDocument, principal, queryExecutor);
                }
            }
        }

        private readonly ILifetimeScope lifetimeScope;
        private static readonly Type typeAdapterRestriction = typeof(TypeAdapterRestriction<,>);
        private static readonly Type typeCompositeRestriction = typeof(CompositeRestriction<>);
        /// <summary>
        /// Keyed by the requested document type alone; used by the one-argument Resolve.
        /// </summary>
        private readonly Dictionary<Type, object> restrictionsLookupForGenericDocumentTypes = new Dictionary<Type, object>();
        /// <summary>
        /// Keyed by the pair of requested type and concrete type, because one concrete type can be
        /// requested through different base types and each needs its own adapter.
        /// </summary>
        private readonly Dictionary<(Type genericDocumentType, Type documentInstanceType), object> restrictionsLookupForDocumentInstanceTypes = new Dictionary<(Type, Type), object>();

        public TypeRestrictionResolver(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public IRestriction<TDocument> Resolve<TDocument>() where TDocument : class, IId
        {
            // On a hit the container is not consulted, so each document type is resolved from the
            // scope at most once per resolver.
            if (restrictionsLookupForGenericDocumentTypes.TryGetValue(typeof(TDocument), out var restrictions))
            {
                return (IRestriction<TDocument>) restrictions;
            }

            var restriction = lifetimeScope.Resolve<CompositeRestriction<TDocument>>();
            restrictionsLookupForGenericDocumentTypes[typeof(TDocument)] = restriction;
            return restriction;
        }

        public IRestriction<TDocument> Resolve<TDocument>(Type documentInstanceType) where TDocument : class, IId
        {
            var genericDocumentType = typeof(TDocument);
            if (restrictionsLookupForDocumentInstanceTypes.TryGetValue((genericDocumentType, documentInstanceType), out var restrictions))
            {
                return (IRestriction<TDocument>) restrictions;
            }

            // Checked only on a cache miss, and a failing pair is never cached, so it throws on
            // every call. For example, asking for a concrete type that does not derive from
            // TDocument throws ArgumentException here.
            if (!documentInstanceType.IsAssignableTo<TDocument>())
            {
                throw new ArgumentException($"Cannot return restrictions for {documentInstanceType} as restrictions for {genericDocumentType}", nameof(documentInstanceType));
            }

            // Reflection is needed because the concrete type is known only at run time. The type
            // arguments are ordered concrete type first and base type second, matching
            // TypeAdapterRestriction<TConcreteDocument, TDocument>.
            var closedRestrictionType = typeAdapterRestriction.MakeGenericType(documentInstanceType, genericDocumentType);
            var innerRestriction = lifetimeScope.Resolve(typeCompositeRestriction.MakeGenericType(documentInstanceType));
            // Activator passes the resolved composite restriction to the adapter's only
            // constructor.
            var result = (IRestriction<TDocument>) Activator.CreateInstance(closedRestrictionType, innerRestriction);
            restrictionsLookupForDocumentInstanceTypes[(genericDocumentType, documentInstanceType)] = result;
            return result;
        }
    }
}
