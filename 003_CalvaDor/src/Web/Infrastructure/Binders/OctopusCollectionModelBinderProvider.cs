/*
 * Supplies an OctopusCollectionModelBinder for model types that implement a closed ICollection<>.
 * It builds the element binder from the element type's metadata and instantiates the generic
 * binder by reflection; other types get null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class OctopusCollectionModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder? GetBinder(ModelBinderProviderContext context)
        {
            var collectionType = GetCollectionType(context.Metadata.ModelType);
            if (collectionType == null)
            {
                return null;
            }

            var elementType = collectionType.GenericTypeArguments[0];
            var modelBinderType = typeof(OctopusCollectionModelBinder<>).MakeGenericType(collectionType.GenericTypeArguments);
            var elementBinder = context.CreateBinder(context.MetadataProvider.GetMetadataForType(elementType));

            return (IModelBinder?)Activator.CreateInstance(modelBinderType, elementBinder);
        }

        //we need to handle the case where they have passed `PropertyName[]=Value1&PropertyName[]=Value1` but
        //where PropertyName is a `List<T>` instead of a `T[]`
        static Type? GetCollectionType(Type modelType)
        {
            // Only the interfaces the model type implements are searched, not the type itself. So
            // int[] or List<int> matches with element type int, while string, which implements
            // IEnumerable<char> but no ICollection<>, is left to other providers.
            var implementedInterfaces = modelType.GetInterfaces();
            var collectionType = implementedInterfaces.FirstOrDefault(t => t.IsClosedTypeOf(typeof(ICollection<>)));

            return collectionType;
        }
    }
}
