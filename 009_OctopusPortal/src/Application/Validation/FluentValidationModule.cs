/*
 * Registers every IValidator in the web application's assembly with Autofac, as itself and as each
 * interface it implements, with a new instance per request. It then points the FluentValidation
 * MVC provider at a factory that resolves validators through the MVC dependency resolver.
 */
using System;
using System.Web.Mvc;
using Autofac;
using FluentValidation;
using FluentValidation.Mvc;
using Octopus.Portal.Config;

namespace Octopus.Portal.Application.Validation
{
    public class FluentValidationModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            //Assembly containing the validators
            builder.RegisterAssemblyTypes(typeof(MvcApplication).Assembly)
                .AssignableTo<IValidator>()
                .AsSelf()
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // Without this factory, the MVC model validator provider would not obtain the
            // validators registered above.
            FluentValidationModelValidatorProvider.Configure(v =>
            {
                v.ValidatorFactory = new AutofacValidatorFactory();
            });
        }

        class AutofacValidatorFactory : ValidatorFactoryBase
        {
            public override IValidator CreateInstance(Type validatorType)
            {
                // A type that the resolver cannot supply, or that is not an IValidator, gives
                // null, so that model has no FluentValidation validator.
                var validator = DependencyResolver.Current.GetService(validatorType) as IValidator;
                return validator;
            }
        }
    }
}
