/*
 * Binds a DateTimeZone from the first raw value under the model name. It records the attempted
 * value in ModelState and, for an unrecognised zone id, adds a model error instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using NodaTime;
using NodaTime.TimeZones;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;
using ValueProviderResult = Microsoft.AspNetCore.Mvc.ModelBinding.ValueProviderResult;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class DateTimeZoneBinder : IModelBinder
    {
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // The method completes synchronously; the await only satisfies the async signature.
            await Task.CompletedTask;

            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            var modelName = bindingContext.ModelName;
            var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);

            // A missing value leaves Result unset, so binding fails quietly and no error is added.
            if (valueProviderResult == ValueProviderResult.None)
            {
                return;
            }

            bindingContext.ModelState.SetModelValue(modelName, valueProviderResult);

            var dateTimeZoneString = valueProviderResult.FirstValue;

            // An empty value also leaves Result unset, but ModelState already holds the attempted
            // value. Any values after the first are ignored.
            if (string.IsNullOrEmpty(dateTimeZoneString))
            {
                return;
            }

            var result = dateTimeZoneString.ToDateTimeZoneOrNull();
            if (result == null)
            {
                bindingContext.ModelState.TryAddModelError(modelName, "The timezone " + dateTimeZoneString + " is not recognised");
                return;
            }

            var model = TzdbDateTimeZoneSource.Default.ForId(dateTimeZoneString);
            bindingContext.Result = ModelBindingResult.Success(model);
        }
    }
}
