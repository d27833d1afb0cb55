/*
 * Binds a query or form collection of TElement by running a supplied element binder once per raw
 * value. BindModelAsync finds the values under the model name. BindCollection then optionally
 * restores plus signs and splits comma-delimited values, depending on attributes on the matching
 * action parameter, and feeds each value to the element binder through a one-key value provider
 * inside a nested scope. The resulting list becomes an array when the target is an array, and
 * empty input produces a null model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class OctopusCollectionModelBinder<TElement> : IModelBinder
    {
        readonly IModelBinder elementBinder;

        public OctopusCollectionModelBinder(IModelBinder elementBinder)
        {
            this.elementBinder = elementBinder;
        }

        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var model = bindingContext.Model;
            if (!bindingContext.ValueProvider.ContainsPrefix(bindingContext.ModelName))
            {
                // With nothing under the prefix, only a top-level parameter gets a result. An
                // existing model is kept; otherwise the empty list converts to null, giving
                // Success(null). Nested properties keep an unset Result.
                if (bindingContext.IsTopLevelObject)
                {
                    if (model == null)
                    {
                        model = ConvertToCollectionType(bindingContext.ModelType, new List<TElement>());
                    }

                    bindingContext.Result  = ModelBindingResult.Success(model);
                }

                return;
            }

            var valueProviderResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);

            var boundCollection = await BindCollection(bindingContext, valueProviderResult);

            model = ConvertToCollectionType(bindingContext.ModelType, boundCollection);
            // Recording the full raw result after element binding leaves ModelState holding every
            // submitted value for this key, not only what an element binder may have recorded
            // under the same key.
            if (valueProviderResult != ValueProviderResult.None)
            {
                bindingContext.ModelState.SetModelValue(bindingContext.ModelName, valueProviderResult);
            }

            bindingContext.Result  = ModelBindingResult.Success(model);
        }
        
        /// <summary>
        /// Query-string decoding turns '+' into a space, so "a+b" arrives as "a b" and comes back
        /// as "a+b". A space the client meant literally is also turned into '+'. The URL-encoded
        /// '+' is matched case-insensitively.
        /// </summary>
        static IEnumerable<string> ReplaceSpaceWithPlusSignIfSupported(ModelBindingContext bindingContext, ValueProviderResult values)
        {
            //If we have specified that we want to preserve it, then replace the spaces with plus signs
            //Otherwise, keep the spaces as spaces
            if (bindingContext.ActionContext.ActionDescriptor.Parameters
                .Where(x => x.Name == bindingContext.OriginalModelName)
                .Cast<ControllerParameterDescriptor>()
                .SelectMany(x => x.ParameterInfo.CustomAttributes)
                .Any(x => x.AttributeType == typeof(PreservePlusSignInQueryStringParameterValuesAttribute)))
            {
                //We need to check if the request specifies either a space or urlEncoded space in case the client has already encoded plus signs as spaces
                return values.Select(x => x.Replace(" ", "+").Replace(UrlExtensionMethods.UrlEncode("+"), "+", StringComparison.OrdinalIgnoreCase));
            }

            return values;
        }
        
        /// <summary>
        /// Serves exactly one value under one key, matched case-insensitively. ContainsPrefix is
        /// true when the key equals the prefix or extends it with '.' or '[', and for an empty
        /// prefix.
        /// </summary>
        private class ElementValueProvider : IValueProvider
        {
            readonly string key;
            readonly string value;
            readonly CultureInfo culture;

            public ElementValueProvider(string key, string value, CultureInfo culture)
            {
                this.key = key;
                this.value = value;
                this.culture = culture;
            }

            public bool ContainsPrefix(string prefix)
            {
                return ModelStateDictionary.StartsWithPrefix(prefix, key);
            }

            public ValueProviderResult GetValue(string key)
            {
                if (!string.Equals(key, this.key, StringComparison.OrdinalIgnoreCase))
                {
                    return ValueProviderResult.None;
                }

                return new ValueProviderResult(value, culture);
            }
        }

        async Task<List<TElement>> BindCollection(ModelBindingContext bindingContext, ValueProviderResult values)
        {
            var collection = new List<TElement>();

            var elementMetadata = bindingContext.ModelMetadata.ElementMetadata;
            
            //We need to peek into the parameters of the action method to see if the StringDelimitedByCommaSupportEnabledAttribute is present
            //If it is we then want to serialize every value of the value provided in the commas
            
            //So if original parameter was `?someparam=one,two
            //This will turn the above into
            //?someparam=one&someparam=two
            //
            //We must do this at the end because we also need to take into account the space encoding we do for plus signs
            var replaced = ReplaceSpaceWithPlusSignIfSupported(bindingContext, values);
            // Order matters: plus signs are restored before splitting, so with both attributes "a
            // b,c" becomes "a+b" and "c".
            foreach (var value in ExpandCsvIfSupported(bindingContext, replaced))
            {
                // The single-value provider comes first, so an element binder that reads ModelName
                // sees this element's value while other keys fall through. Because ValueProvider
                // is reassigned on each pass, each composite wraps the previous one, and the
                // newest element value still wins.
                var formattedValues = new CompositeValueProvider
                {
                    new ElementValueProvider(bindingContext.ModelName, value, values.Culture),
                    bindingContext.ValueProvider
                };

                bindingContext.ValueProvider = formattedValues;
                using (bindingContext.EnterNestedScope(
                           elementMetadata,
                           bindingContext.FieldName,
                           bindingContext.ModelName,
                           model: null))
                {
                    await elementBinder.BindModelAsync(bindingContext);

                    // Elements the element binder could not bind are dropped. A set result that is
                    // not a TElement, including null, is stored as default(TElement).
                    if (bindingContext.Result.IsModelSet)
                    {
                        var boundValue = bindingContext.Result.Model;
                        collection.Add(CastOrDefault(boundValue));
                    }
                }
            }

            return collection;
        }

        static object? ConvertToCollectionType(Type targetType, List<TElement> result)
        {
            // An empty result becomes null rather than an empty collection. An array target gets
            // an array, and any other target gets the List itself.
            if (result.Any() == false)
                return null;

            if (targetType.IsArray)
            {
                return result.ToArray();
            }

            return result;
        }
        
        static IEnumerable<string> ExpandCsvIfSupported(ModelBindingContext bindingContext, IEnumerable<string> values)
        {
            if (bindingContext.ActionContext.ActionDescriptor.Parameters
                .Where(x => x.Name == bindingContext.OriginalModelName)
                .Cast<ControllerParameterDescriptor>()
                .SelectMany(x => x.ParameterInfo.CustomAttributes)
                .Any(x => x.AttributeType == typeof(StringDelimitedByCommaSupportEnabledAttribute)))
            {
                // Splitting drops empty and whitespace-only parts but does not trim, so "x,, y"
                // yields "x" and " y"; null strings contribute nothing.
                return values.SelectMany(s => s?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s));
            }

            return values;
        }

        static TElement? CastOrDefault(object? model)
        {
            if (model is TElement)
            {
                return (TElement)model;
            }

            return default;
        }
    }
}
