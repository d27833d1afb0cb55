/*
 * Decides, for each model, whether MVC should use ApiContractModelBinder. GetBinder asks
 * CanBind(metadata), which first rejects any model that carries an explicit binding-source
 * attribute and then checks the model type against a fixed set of contract shapes. A match returns
 * a BinderTypeModelBinder, which creates the binder type for each request rather than holding one
 * instance. A null return lets the next provider in the chain try.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using NServiceBus.MessageInterfaces;
using CalvaDor.MessageContracts;
using Octopus.Shared;
using Octopus.TinyTypes;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class ApiContractModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder? GetBinder(ModelBinderProviderContext context)
        {
            if (!CanBind(context.Metadata))
            {
                return null;
            }

            return new BinderTypeModelBinder(typeof(ApiContractModelBinder));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        static bool CanBind(ModelMetadata metadata)
        {
            // Attributes such as [FromBody], [FromQuery] or this project's [FromComposite]
            // implement IBindingSourceMetadata, so their presence leaves binding to the
            // framework's default path.
            if (metadata is DefaultModelMetadata defaultMetadata && defaultMetadata.Attributes.Attributes.OfType<IBindingSourceMetadata>().Any())
            {
                return false;
            }

            return CanBind(metadata.ModelType);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public static bool CanBind(Type modelType)
        {
            //these are the types that we want to use the ApiContractModelBinder for
            if (modelType.IsClosedTypeOf(typeof(ICommand<,>)))
            {
                return true;
            }

            if (modelType.IsClosedTypeOf(typeof(IRequest<,>)))
            {
                return true;
            }

            if (modelType.IsClosedTypeOf(typeof(Resource<>)))
            {
                return true;
            }

            if (modelType.IsAssignableTo(typeof(Resource)))
            {
                return true;
            }

            // Through covariance this also matches, for example, List<X> where X is a class that
            // implements IIdTinyType.
            if (modelType.IsAssignableTo(typeof(IEnumerable<IIdTinyType>)))
            {
                return true;
            }

            return false;
        }
    }
}
