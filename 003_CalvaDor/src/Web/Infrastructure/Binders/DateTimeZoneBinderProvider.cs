/*
 * Routes only models declared exactly as DateTimeZone to DateTimeZoneBinder; any other type,
 * including a subclass, gets null so later providers are consulted.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using NodaTime;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class DateTimeZoneBinderProvider : IModelBinderProvider
    {
        public IModelBinder? GetBinder(ModelBinderProviderContext context)
        {
            if (context.Metadata.ModelType != typeof(DateTimeZone))
            {
                return null;
            }

            return new BinderTypeModelBinder(typeof(DateTimeZoneBinder));
        }
    }
}
