/*
 * A resource filter that, before model binding runs, adds form, jQuery-form and form-file value
 * providers to the request's factory list when each kind is absent. This lets decorated actions
 * bind from posted forms and files; the after-execution hook does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.Web.Infrastructure.Binders
{
    /// <summary>
    /// When applied to any controller or action, form value and file model binding
    /// are enabled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class EnableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            EnsureValueProviderFactory<FormValueProviderFactory>(context.ValueProviderFactories);
            EnsureValueProviderFactory<JQueryFormValueProviderFactory>(context.ValueProviderFactories);
            EnsureValueProviderFactory<FormFileValueProviderFactory>(context.ValueProviderFactories);
        }

        static void EnsureValueProviderFactory<T>(ICollection<IValueProviderFactory> valueProviderFactories) where T : IValueProviderFactory, new()
        {
            // Checking with OfType<T> first means a factory that is already registered, including
            // a subclass of T, is not added a second time.
            if (valueProviderFactories.OfType<T>().None())
            {
                valueProviderFactories.Add(new T());
            }
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
