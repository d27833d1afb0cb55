/*
 * Input formatter that accepts every request and hands the reading to the wrapped formatter, so it
 * catches content types that formatters earlier in the list turn down.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace CalvaDor.Web.Infrastructure.Serialization
{
    public class FallbackInputFormatter : IInputFormatter
    {
        private readonly IInputFormatter fallbackFormatter;

        public FallbackInputFormatter(IInputFormatter fallbackFormatter)
        {
            this.fallbackFormatter = fallbackFormatter;
        }

        public bool CanRead(InputFormatterContext context)
        {
            return true;
        }
        
        public async Task<InputFormatterResult> ReadAsync(InputFormatterContext context)
        {
            return await fallbackFormatter.ReadAsync(context);
        }
    }
}
