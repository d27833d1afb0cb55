using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;

namespace CalvaDor.Web.Infrastructure.Binders
{
    /// <summary>
    /// Registers the binder services with Autofac.
    /// </summary>
    public class ModelBindingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // One cache is shared by the whole root scope, since its contents depend only on
            // action metadata.
            builder.RegisterType<ApiContractModelBinderReflectionCache>()
                .As<IApiContractModelBinderReflectionCache>()
                .InstancePerRootLifetimeScope();

            //The model binder scoped as instance per lifetime scope to avoid delegating binding to a nested lifetime scoped collection
            builder.RegisterType<ApiContractModelBinder>()
                .AsSelf()
                .InstancePerLifetimeScope();
        }
    }
}
