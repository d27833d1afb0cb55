/*
 * Contract answering reflection questions for model binding. It reports which properties bind from
 * CSV, which keep plus signs, the space id property of a model type, and a collection type for a
 * property type. The last two may return null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using CalvaDor.MessageContracts.Attributes;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public interface IApiContractModelBinderReflectionCache
    {
        ImmutableArray<string> GetPropertiesToBindFromCsv(ModelBindingContext bindingContext);

        ImmutableArray<string> GetPropertiesToPreservePlusSigns(ModelBindingContext bindingContext);

        PropertyInfo? GetSpaceIdProperty(Type modelType);

        Type? GetCollectionType(Type propertyPropertyType);
    }
}
